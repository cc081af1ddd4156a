/*
 * Creates a render texture in Awake, points a camera at it and shows it on the TV's material. The
 * TV then displays that camera's view.
 */
using UnityEngine;

public class TrashDispensorTV : MonoBehaviour
{
    [SerializeField]
    private Camera renderTargetCamera;
    [SerializeField]
    private MeshRenderer tvRenderer;
    [SerializeField]
    private Vector3Int widthHeightDepth;
    [SerializeField]
    private RenderTextureFormat textureFormat;

    private void Awake()
    {
        // x is the width, y is the height and z is the depth-buffer bit count, as the
        // RenderTexture constructor takes them.
        RenderTexture renderTexture = new RenderTexture(widthHeightDepth.x, widthHeightDepth.y, widthHeightDepth.z, textureFormat);
        if (renderTargetCamera)
        {
            renderTargetCamera.targetTexture = renderTexture;
        }
        if (tvRenderer)
        {
            // .material gives this renderer its own instance, so other objects sharing the
            // material do not get this texture.
            Material material = tvRenderer.material;
            if (material)
            {
                material.mainTexture = renderTexture;
            }
        }
    }
}
