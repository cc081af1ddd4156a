/*
 * Renders clouds as a stack of instanced mesh layers that follow the gameplay camera horizontally.
 * While playing, enabling registers OnCameraPreCull with GameplayCameraManager and disabling
 * removes it. Each pre-cull rebuilds one transform matrix per layer and draws the layers for that
 * camera only. matrices must hold noiseStack entries, which Awake and OnValidate ensure.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteAlways]
[ExecuteInEditMode]
[DisallowMultipleComponent]
public class CloudSystem : MonoBehaviour
{

    [SerializeField] private Material cloudMaterial = null;
    [SerializeField] private Mesh mesh = null;

    private Matrix4x4[] matrices;

    [Range(1, 200)]
    [SerializeField] private int noiseStack = 20;
    [SerializeField] private float cloudHeight = 10f;

    protected void Awake() {
        matrices = new Matrix4x4[noiseStack];
    }


    private void OnEnable() {
        if (Application.isPlaying) {
            if (GameplayCameraManager.Instance) {
                GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
            }
        }
    }

    private void OnDisable() {
        if (Application.isPlaying) {
            if (GameplayCameraManager.InstanceExists) {
                GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            }
        }
    }

    private void OnValidate() {
        matrices = new Matrix4x4[noiseStack];
    }

    private void UpdateBuffers(Camera camera) {
        // Spacing between layers: with cloudHeight 10 and noiseStack 20 it is 0.25, so the layers
        // span 5 units above the bottom one.
        float noiseStackHeight = cloudHeight / noiseStack / 2;
        Vector3 sacleSpace = transform.localScale;
        Vector3 cameraOffset = camera.transform.position - Vector3.up * (noiseStackHeight * noiseStack / 2);
        // Keeps the camera's x and z but replaces y with this object's height, so the bottom layer
        // sits at the transform's y.
        cameraOffset.y = transform.position.y;
        for (int i = 0; i < noiseStack; i++) {
            Vector3 offset = cameraOffset;
            offset.y += noiseStackHeight * i;
            Matrix4x4 matrix = Matrix4x4.TRS(offset, Quaternion.identity, sacleSpace);
            matrices[i] = matrix;
        }

        // The shader receives the bottom layer's height and the full cloudHeight.
        cloudMaterial.SetFloat("_CloudMidPoint", cameraOffset.y);
        cloudMaterial.SetFloat("_CloudHeight", cloudHeight);
    }

    private void OnCameraPreCull(GameplayCamera camera) {
        RenderClouds(camera.GetCamera());
    }

    private void RenderClouds(Camera camera) {
        UpdateBuffers(camera);
        // Render
        for (int i = 0; i < noiseStack; i++) {
            Graphics.DrawMeshInstanced(mesh, 0, cloudMaterial, matrices, matrices.Length, null, ShadowCastingMode.On, false, 0, camera);
        }

    }

    private void Update() {
        if (matrices == null || mesh == null || cloudMaterial == null) {
            return;
        }
    }

    /// <summary>
    /// Writes to the assigned material asset, so every renderer using that material changes too;
    /// does nothing when no material is assigned.
    /// </summary>
    public void SetCloudColor(Color skyCloud, Color groundCloud) {
        if (cloudMaterial) {
            cloudMaterial.SetColor("_CloudSkyTint", skyCloud);
            cloudMaterial.SetColor("_CloudGroundTint", groundCloud);
        }
    }
}
