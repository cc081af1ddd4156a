/*
 * Shows a given texture on one TV mesh, through a material copy owned by this renderer.
 */
using UnityEngine;

public class TrashDispensorSmallScreen : MonoBehaviour
{
    [SerializeField]
    private MeshRenderer tvRenderer;

    private Material material;

    private void Awake()
    {
        if (tvRenderer)
        {
            // Reading .material gives this renderer its own material instance, so setting a
            // texture changes only this screen.
            material = tvRenderer.material;
        }
    }

    public void SetTexture(Texture texture)
    {
        if (material)
        {
            material.mainTexture = texture;
        }
    }
}
