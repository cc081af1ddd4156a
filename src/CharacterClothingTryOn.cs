using UnityEngine;

/// <summary>
/// One local player's try-on session in a clothes shop: the changing room, the preview camera with
/// its render texture and orbit coroutine, the orbit angle and its target, and the catalog index
/// picked for each slot (-1 while nothing from the catalog is picked).
/// </summary>
public class CharacterClothingTryOn
{
    public ClothesShopChangingRoom changingRoom;
    public WobblyOnlyShowCharacterCamera camera;
    public RenderTexture playerRenderTexture;
    public Coroutine cameraRotationCoroutine;

    /// <summary>
    /// Degrees about the vertical axis.
    /// </summary>
    public float rotationValue;
    public float targetRotationValue;

    public int hatIndex = -1;
    public int topIndex = -1;
    public int bottomIndex = -1;
    public int outfitIndex = -1;
}
