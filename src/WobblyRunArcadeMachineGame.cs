/*
 * Runs a side-scrolling game. On start it loads music and the sprite sheet and builds a level and
 * a player that share the sheet. Each step updates the level and then the player, and rendering
 * draws the background, level and player, with a bobbing logo on top.
 */
using UnityEngine;

public class WobblyRunArcadeMachineGame : ArcadeMachineGame
{
    [SerializeField]
    Texture2D spriteSheet;
    ArcadeMachineTexture spriteSheetTexture;
    
    FMOD.Sound musicSound;

    ArcadeMachineTextureRegion logoTexture;
    WobblyRunLevel level;
    WobblyRunPlayer player;

    float logoTime;

    Color fillColor;

    protected override void OnStartGame(PlayerController playerController)
    {
        // Load sounds.
        musicSound = soundManager.LoadSound("Arcade Machine Games/Wobbly Run/Resources/Blazer Rail 2.wav");
        // Plays once at 0.01 of full volume.
        soundManager.PlaySound(musicSound, 0.01f);

        // Load textures.
        spriteSheetTexture = new ArcadeMachineTexture(spriteSheet);
        // 128x64 logo taken from the bottom-left corner of the sheet, since region coordinates
        // start at the bottom.
        logoTexture = new ArcadeMachineTextureRegion(spriteSheetTexture, 0, 0, 128, 64);

        // Create level and player.
        level = new WobblyRunLevel(this, spriteSheetTexture);
        player = new WobblyRunPlayer(this, level, spriteSheetTexture, new Vector2(32f, 160));

        // If the string fails to parse, fillColor stays at its default value.
        ColorUtility.TryParseHtmlString("#6699cc", out fillColor);
    }

    protected override void OnStopGame(PlayerController playerController)
    {
        soundManager.UnloadSound(musicSound);
    }

    protected override void RenderGame(float deltaTime)
    {
        Fill(fillColor);

        int screenWidth = GetScreenWidth();
        int screenHeight = GetScreenHeight();

        logoTime += deltaTime;
        // Centred horizontally, (80 - 64) = 16, and touching the top edge at y = 160 - 64 = 96,
        // then bobbing ±3 pixels at 5 radians per second.
        float logoX = (screenWidth / 2) - (logoTexture.sampleWidth / 2);
        float logoY = screenHeight - logoTexture.sampleHeight;
        logoY += Mathf.Sin(logoTime * 5) * 3;

        // Draw order sets layering: the logo comes last so it overlaps the level and player.
        level.Render(deltaTime);
        player.Render(deltaTime);

        DrawTextureRegion(logoTexture, (int)logoX, (int)logoY, Color.white);
    }

    protected override void UpdateGame(float deltaTime)
    {
        level.Update(deltaTime);
        player.Update(deltaTime);
    }
}
