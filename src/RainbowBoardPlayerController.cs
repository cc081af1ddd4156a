using UnityEngine;

/// <summary>
/// Player Controller for Rainbow Board
/// </summary>
public class RainbowBoardPlayerController : PlayerController
{
    // Reference to UI
    private UIPlayerBasedRainbowBoardCanvas rainbowBoardUI;
    private UIPlayerBasedRainbowBoardInGame rainbowBoardInGameUI;

    /// <summary>
    /// Called when player based UI has been assigned
    /// </summary>
    /// <param name="playerBasedUI"></param>
    protected override void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        base.OnPlayerBasedUIAssigned(playerBasedUI);

        // Get reference to player based UI
        rainbowBoardUI = playerBasedUI.GetUIGamemodeCanvas().GetUIArcadeCanvas().GetPlayerBasedRainbowBoardCanvas();

        // Show runs only when the arcade canvas supplied a rainbow board canvas; otherwise the
        // null-conditional skips it.
        rainbowBoardUI?.Show();

        // Initalize stuff
        if (rainbowBoardUI)
        {
            // The in-game panel is fetched only when the board canvas exists, so on player UIs
            // without one it stays null and OnStandingColorChanged does nothing.
            rainbowBoardInGameUI = rainbowBoardUI.GetUIRainbowBoardInGame();

            rainbowBoardInGameUI.Show();
        }
    }

    /// <summary>
    /// Called on gamemode state ready
    /// </summary>
    /// <param name="baseGameState"></param>
    protected override void OnGameStateReady(BaseGameState baseGameState)
    {
        base.OnGameStateReady(baseGameState);

        RainbowBoardGameState rainbowBoardGameState = baseGameState as RainbowBoardGameState;
        if (rainbowBoardGameState)
        {
            // Apply the current colour once before subscribing, so the panel is right straight
            // away instead of waiting for the next change event.
            OnStandingColorChanged(rainbowBoardGameState.GetCurrentStandColor());
            
            rainbowBoardGameState.onCurrentStandColorChanged += OnStandingColorChanged;
        }
    }

    /// <summary>
    /// Called on standing color changed
    /// </summary>
    /// <param name="color"></param>
    private void OnStandingColorChanged(Color color)
    {
        if (rainbowBoardInGameUI)
        {
            rainbowBoardInGameUI.SetCurrentStandColor(color);
        }
    }
}
