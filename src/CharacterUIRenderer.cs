using UnityEngine;

/// <summary>
/// A character of its own with a camera that renders it into a texture for menus, for example the
/// save slots. It is placed far from the scene so only it is in view.
/// </summary>
[DisallowMultipleComponent]
public class CharacterUIRenderer : MonoBehaviour
{
    private const int RenderTexture_Size = 256;
    private const int RenderTexture_Depth = 24;

    [SerializeField] private CharacterCustomize characterCustomize;
    [SerializeField] private Camera renderCamera;

    private RenderTexture renderTexture;

    private void Awake()
    {
        renderTexture = new RenderTexture(RenderTexture_Size, RenderTexture_Size, RenderTexture_Depth, RenderTextureFormat.ARGB32);

        if (renderCamera)
        {
            renderCamera.targetTexture = renderTexture;
        }
    }

    private void OnDestroy()
    {
        if (renderTexture)
        {
            renderTexture.Release();
        }
    }

    public void SetClothes(PlayerClothesData clothesData)
    {
        if (characterCustomize)
        {
            characterCustomize.SetClothesData(clothesData);
        }
    }

    public RenderTexture GetRenderTexture()
    {
        return renderTexture;
    }
}
