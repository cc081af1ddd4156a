using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bakes a skinned mesh in its current pose into a plain mesh renderer that rides on the root
/// bone, a cheap renderer for distant LODs. The baked meshes belong to this manager, which
/// destroys each one once its renderer's object has been destroyed.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false)]
public class SkinnedMeshBakerManager : UnitySingleton<SkinnedMeshBakerManager>
{
    private List<KeyValuePair<Renderer, Mesh>> bakedMeshes = new List<KeyValuePair<Renderer, Mesh>>();

    /// <summary>
    /// With bUseScale the mesh is baked with the skinned renderer's scale and its object has none;
    /// without, the object takes that scale instead.
    /// </summary>
    public Renderer CreateBakedSkinnedMesh(SkinnedMeshRenderer skinnedMeshRenderer, Transform rootBone, bool bUseScale)
    {
        Mesh mesh = new Mesh();
        mesh.name = skinnedMeshRenderer.name + " (Baked)";
        skinnedMeshRenderer.BakeMesh(mesh, bUseScale);

        // The baked vertices are in the skinned renderer's space, so the new object takes its
        // pose, then keeps it under the root bone.
        Transform skinnedTransform = skinnedMeshRenderer.transform;
        GameObject bakedObject = new GameObject(mesh.name);
        bakedObject.layer = skinnedMeshRenderer.gameObject.layer;
        bakedObject.transform.SetPositionAndRotation(skinnedTransform.position, skinnedTransform.rotation);
        bakedObject.transform.localScale = bUseScale ? Vector3.one : skinnedTransform.lossyScale;
        bakedObject.transform.SetParent(rootBone, true);

        bakedObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer meshRenderer = bakedObject.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterials = skinnedMeshRenderer.sharedMaterials;

        bakedMeshes.Add(new KeyValuePair<Renderer, Mesh>(meshRenderer, mesh));
        return meshRenderer;
    }

    private void LateUpdate()
    {
        for (int i = bakedMeshes.Count - 1; i >= 0; i--)
        {
            if (!bakedMeshes[i].Key)
            {
                Destroy(bakedMeshes[i].Value);
                bakedMeshes.RemoveAt(i);
            }
        }
    }
}
