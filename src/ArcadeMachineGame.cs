/*
 * Runs a 160x160 software-rendered mini game for one local player and shows it on that player's
 * arcade canvas. StartGame binds input, builds the texture and pixel buffer, and starts a
 * coroutine. That coroutine steps the subclass's UpdateGame and RenderGame at most 30 times a
 * second and then uploads the buffer. StopGame ends the loop, hides the canvas and unloads sounds.
 * The drawing helpers write straight into the shared pixels array and clip to the screen.
 */
using System;
using System.Collections;
using UnityEngine;

public abstract class ArcadeMachineGame : MonoBehaviour
{
    public ArcadeMachineSoundManager soundManager = new();
    public ArcadeMachineInputManager inputManager = new();

    /// <summary>
    /// Cap on game steps per second; GameLoop turns it into a minimum gap of 1/30 s, about 0.033 s,
    /// between steps.
    /// </summary>
    private const int FPSCAP = 30;

    public const int VK_UI_UP = 0;
    public const int VK_UI_DOWN = 1;
    public const int VK_UI_LEFT = 1;
    public const int VK_UI_RIGHT = 1;
    public const int VK_UI_SUBMIT = 1;
    public const int VK_UI_CANCEL = 1;

    /// <summary>
    /// Non-null exactly while a game runs; StartGame refuses a second player and StopGame only acts
    /// for this one.
    /// </summary>
    PlayerController playingController;

    /// <summary>
    /// GPU texture shown on the canvas; it is rebuilt on every StartGame and nulled on StopGame.
    /// </summary>
    Texture2D context;
    /// <summary>
    /// Row-major buffer indexed x + width * y. Unity's SetPixels fills rows from the bottom, so y =
    /// 0 is the bottom screen row.
    /// </summary>
    public Color[] pixels;

    int frameCount;
    public int FrameCount => frameCount;

    protected abstract void OnStartGame(PlayerController playerController);
    protected abstract void OnStopGame(PlayerController playerController);

    protected abstract void UpdateGame(float deltaTime);
    protected abstract void RenderGame(float deltaTime);

    /// <summary>
    /// Non-local players are ignored, so each client runs the game only for its own player.
    /// </summary>
    public void StartGame(PlayerController playerController)
    {
        if (!playerController.IsLocal())
            return;
        
        if (playingController)
        {
            Debug.LogError("This Arcade Machine Game is in use: " + gameObject.name, gameObject);
            return;
        }

        // Input must be bound before the loop starts, because the first UpdateUnity call already
        // reads from the assigned player.
        inputManager.Assign(playerController);

        playingController = playerController;

        int width = GetScreenWidth();
        int height = GetScreenHeight();
        // Create texture img.
        context = new Texture2D(width, height, TextureFormat.RGBA32, false);
        context.filterMode = FilterMode.Point;
        pixels = new Color[width * height];

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            playerBasedUI.GetArcadeMachineCanvas()?.Show();
            playerBasedUI.GetArcadeMachineCanvas()?.SetTextureDisplay(context);
        }

        OnStartGame(playerController);
        // OnStartGame runs before the coroutine starts, so subclasses can set up their state
        // before the first UpdateGame.
        StartCoroutine(GameLoop());
    }

    public void StopGame(PlayerController playerController)
    {
        if (!playerController.IsLocal())
            return;

        // A stop from a player other than the one playing, or when nothing is running, is ignored.
        if (playingController != playerController || !playingController)
            return;

        playingController = null;

        context = null;
        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            playerBasedUI.GetArcadeMachineCanvas()?.Hide();
        }

        OnStopGame(playerController);
        soundManager.UnloadAll();

        // This ends GameLoop. No yield occurs between nulling context and this call, so the loop
        // never touches the null texture.
        StopAllCoroutines();
    }

    IEnumerator GameLoop()
    {
        const float delay = 1f / FPSCAP;
        // Timing uses wall-clock ticks rather than Unity's frame time.
        long lastTicks = System.DateTime.Now.Ticks;

        // The frame that started the game is not polled: its interact press sat the player down.
        yield return null;

        while (true)
        {
            inputManager.UpdateUnity();

            long currentTicks = System.DateTime.Now.Ticks;
            // Get delta time.
            float deltaTime = (float)System.TimeSpan.FromTicks(currentTicks - lastTicks).TotalSeconds;
            // Unity frames that come sooner than the cap only gather input. deltaTime is the full
            // time since the last step, so a step after a long stall can be well above 0.033 s.
            if (deltaTime >= delay)
            {
                lastTicks = currentTicks;

                UpdateGame(deltaTime);
                RenderGame(deltaTime);

                // Gameplay input, and with it the interactor's own exit, is off while the cabinet's canvas shows: the
                // interact press asks the interactor to leave once this frame is done (leaving stops the game).
                bool bExit = inputManager.IsKeyPressed(ArcadeMachineInputManager.VK_F);

                // Read bExit before this call, because PostUpdate clears every gathered key.
                inputManager.PostUpdate(deltaTime);

                // Apply pixel changes to texture.
                context.SetPixels(pixels);
                context.Apply();

                frameCount++;

                if (bExit)
                    playingController.GetPlayerControllerInteractor()?.ForceRequestExit();
            }
            yield return null;
        }
    }

    void OnDestroy()
    {
        soundManager.UnloadAll();
    }

    /// <summary>
    /// Overwrites every buffer pixel; subclasses call it first in RenderGame to clear the previous
    /// frame.
    /// </summary>
    public void Fill(Color color)
    {
        for (int screenPixelIndex = 0; screenPixelIndex < pixels.Length; screenPixelIndex++)
            pixels[screenPixelIndex] = color;
    }

    /// <summary>
    /// Covers columns x..x+width-1 and rows y..y+height-1. Pixels off screen are skipped one by
    /// one, so partly visible rectangles still draw. A zero or negative size draws nothing.
    /// </summary>
    public void Rect(Color color, int x, int y, int width, int height)
    {
        int xReach = x + width;
        int yReach = y + height;

        int screenWidth = GetScreenWidth();
        int screenHeight = GetScreenHeight();

        for (int xIndex = x; xIndex < xReach; xIndex++)
            for (int yIndex = y; yIndex < yReach; yIndex++)
            {
                if (xIndex >= 0 && yIndex >= 0 && xIndex < screenWidth && yIndex < screenHeight)
                    pixels[xIndex + screenWidth * yIndex] = color;
            }
    }

    /// <summary>
    /// Scans the square of side 2*radius+1 around (x, y).
    /// </summary>
    public void Circle(Color color, int x, int y, int radius)
    {
        int radiusSquare = (radius * radius);

        int screenWidth = GetScreenWidth();
        int screenHeight = GetScreenHeight();

        for (int xIndex = x - radius; xIndex <= x + radius; xIndex++)
            for (int yIndex = y - radius; yIndex <= y + radius; yIndex++)
            {
                // The test is d² <= r² + r, which is slightly looser than d² <= r². For radius 2
                // it keeps offset (2,1), where d²=5 <= 6, and drops (2,2), where d²=8.
                if (Mathf.Pow((x - xIndex), 2) + Mathf.Pow((y - yIndex), 2) - radiusSquare <= radius)
                {
                    if (xIndex >= 0 && yIndex >= 0 && xIndex < screenWidth && yIndex < screenHeight)
                        pixels[xIndex + screenWidth * yIndex] = color;
                }
            }
    }

    /// <summary>
    /// Forwards the region's rectangle, using the source texture's width as the row stride.
    /// </summary>
    public void DrawTextureRegion(ArcadeMachineTextureRegion textureRegion, int xPos, int yPos, Color tint, bool bFlipX = false, bool bFlipY = false, int offsetX = 0, int offsetY = 0)
    {
        DrawPixels(textureRegion.texture.pixels, textureRegion.sampleX, textureRegion.sampleY, textureRegion.sampleWidth, textureRegion.sampleHeight, textureRegion.texture.width, xPos, yPos, tint, bFlipX, bFlipY, offsetX, offsetY);
    }

    /// <summary>
    /// Copies a width x height block from texturePixels, starting at (sampleX, sampleY) with row
    /// stride textureSize, to screen position (xPos, yPos). Clipping is done per pixel. Each pixel
    /// is multiplied by tint, and only pixels with alpha &gt;= 0.5 are written.
    /// </summary>
    public void DrawPixels(Color[] texturePixels, int sampleX, int sampleY, int width, int height, int textureSize, int xPos, int yPos, Color tint, bool bFlipX = false, bool bFlipY = false, int offsetX = 0, int offsetY = 0)
    {
        int xReach = xPos + width;
        int yReach = yPos + height;

        int screenWidth = GetScreenWidth();
        int screenHeight = GetScreenHeight();

        int localXIndex = 0;
        int localYIndex = 0;

        for (int xIndex = xPos; xIndex < xReach; xIndex++)
        {
            for (int yIndex = yPos; yIndex < yReach; yIndex++)
            {
                if (xIndex >= 0 && xIndex < screenWidth && yIndex >= 0 && yIndex < screenHeight)
                {
                    Color texturedPixel;
                    // Offsets wrap inside the sampled block, so scrolling reuses the region. For
                    // width 96 and offsetX 30, local column 70 samples column (70+30)%96 = 4.
                    int textureWrappedLocalXIndex = (localXIndex + offsetX) % width;
                    int textureWrappedLocalYIndex = (localYIndex + offsetY) % height;
                    // A flip mirrors within the block: column c reads width-1-c and row r reads
                    // height-1-r.
                    if (bFlipX & bFlipY)
                        texturedPixel = texturePixels[((width - 1) - textureWrappedLocalXIndex) + (sampleX + (((height - 1) - textureWrappedLocalYIndex) + sampleY) * textureSize)] * tint;
                    else if (bFlipX)
                        texturedPixel = texturePixels[((width - 1) - textureWrappedLocalXIndex) + (sampleX + (textureWrappedLocalYIndex + sampleY) * textureSize)] * tint;
                    else if (bFlipY)
                        texturedPixel = texturePixels[textureWrappedLocalXIndex + (sampleX + (((height - 1) - textureWrappedLocalYIndex) + sampleY) * textureSize)] * tint;
                    else
                        texturedPixel = texturePixels[textureWrappedLocalXIndex + (sampleX + (textureWrappedLocalYIndex + sampleY) * textureSize)] * tint;

                    // This is a hard alpha cutout, so semi-transparent pixels below half are
                    // dropped entirely and nothing is blended.
                    if (texturedPixel.a >= 0.5f)
                        pixels[xIndex + screenWidth * yIndex] = texturedPixel;
                }

                localYIndex++;
            }
            localXIndex++;
            // The local row restarts for each screen column, so local indices stay in step with
            // the destination even for clipped pixels.
            localYIndex = 0;
        }
    }

    /// <summary>
    /// Both dimensions are fixed at 160, and every buffer size and clip test depends on them.
    /// </summary>
    public int GetScreenWidth()
    {
        return 160;
    }

    public int GetScreenHeight()
    {
        return 160;
    }
}
