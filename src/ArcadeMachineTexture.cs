/*
 * Wraps a Unity texture with its pixel data read once into a managed array, and describes
 * rectangular regions of such a texture for the game's DrawTextureRegion.
 */
using UnityEngine;

public class ArcadeMachineTexture
{
    public Texture2D texture;
    public Color[] pixels;
    public int width;
    public int height;

    public ArcadeMachineTexture(Texture2D texture)
    {
        this.texture = texture;
        // GetPixels copies the pixels once, with rows ordered from the bottom, and the texture
        // must be readable. Later changes to the Texture2D are not seen.
        pixels = texture.GetPixels();
        width = texture.width;
        height = texture.height;
    }
}

/// <summary>
/// Coordinates are in source pixels, measured from the texture's bottom-left corner, matching the
/// order GetPixels returns.
/// </summary>
public class ArcadeMachineTextureRegion
{
    public ArcadeMachineTexture texture;
    public int sampleX;
    public int sampleY;
    public int sampleWidth;
    public int sampleHeight;

    public ArcadeMachineTextureRegion(ArcadeMachineTexture texture, int sampleX, int sampleY, int sampleWidth, int sampleHeight)
    {
        this.texture = texture;
        this.sampleX = sampleX;
        this.sampleY = sampleY;
        this.sampleWidth = sampleWidth;
        this.sampleHeight = sampleHeight;
    }
}
