/*
 * Draws the scrolling ground: strips of dirt and grass cut from the top-right of the sprite sheet,
 * tiled across the screen and shifted by a growing scroll offset. It also reports the floor
 * height.
 */
using UnityEngine;

public class WobblyRunLevel : ArcadeMachineEntity
{
    ArcadeMachineTexture texture;

    ArcadeMachineTextureRegion dirtTexture;
    ArcadeMachineTextureRegion grassTexture;

    float scrollXSpeed = 30f;
    float scrollX = 0;

    Color dirtColor;
    Color grassColor;

    public WobblyRunLevel(ArcadeMachineGame game, ArcadeMachineTexture texture) : base(game, Vector2.zero)
    {
        // Dirt is 96x27 starting 32 rows below the top; grass is the 96x32 block under it.
        dirtTexture = new ArcadeMachineTextureRegion(texture, texture.width - 96, texture.height - 32, 96, 27);
        grassTexture = new ArcadeMachineTextureRegion(texture, texture.width - 96, texture.height - 64, 96, 32);

        ColorUtility.TryParseHtmlString("#836549", out dirtColor);
        grassColor = Color.green;
    }

    public override void Render(float deltaTime)
    {
        int screenWidth = game.GetScreenWidth();
        int screenHeight = game.GetScreenHeight();

        // RoundToInt(160 / 96 ≈ 1.67) = 2 tiles, covering 192 pixels. The part beyond 160 is
        // clipped.
        int iterations = Mathf.RoundToInt((float)screenWidth / dirtTexture.sampleWidth);

        // Scrolling advances here in Render, at 30 pixels per second, rather than in Update.
        scrollX += deltaTime * scrollXSpeed;

        for (int iteration = 0; iteration < iterations; iteration++)
        {
            int posX = iteration * dirtTexture.sampleWidth;
            // The scroll offset wraps inside DrawPixels modulo 96. Dirt fills rows 0..26, and
            // grass starts at row 27, tinted green.
            game.DrawTextureRegion(dirtTexture, posX, 0, dirtColor, offsetX: (int)scrollX);
            game.DrawTextureRegion(grassTexture, posX, dirtTexture.sampleHeight, grassColor, offsetX: (int)scrollX);
        }
    }
    public override void Update(float deltaTime)
    {
    }

    /// <summary>
    /// 27 + 32 / 4 = 35 pixels above the bottom.
    /// </summary>
    public int GetFloorPosition()
    {
        return dirtTexture.sampleHeight + grassTexture.sampleHeight / 4;
    }
}
