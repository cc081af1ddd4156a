/*
 * Tracks which local players are shown this icon, and adds it to or removes it from each player's
 * gameplay canvas. Show ignores duplicates, null controllers and non-local players, then records
 * the player and registers the icon with that player's canvas. Hide drops the player from the list
 * and removes the icon from the canvas. OnDestroy removes the icon from every recorded player's
 * canvas. SetSprite stores the sprite and raises onSpriteChanged.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WorldIcon : MonoBehaviour
{
    [SerializeField]
    private Sprite sprite;

    private List<PlayerController> visiblePlayers = new List<PlayerController>();

    public void Show(PlayerController playerController)
    {
        // Checking the list first means a second Show for the same player adds nothing more to the
        // canvas.
        if (visiblePlayers.Contains(playerController) || !playerController || !playerController.IsLocal())
        {
            return;
        }

        visiblePlayers.Add(playerController);

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                gameplayCanvas.AddWorldIcon(this);
            }
        }
    }

    public void Hide(PlayerController playerController)
    {
        // Hide also works for a player that was never shown, because Remove still asks that
        // player's canvas to drop the icon.
        visiblePlayers.Remove(playerController);
        Remove(playerController);
    }

    private void Remove(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                gameplayCanvas.RemoveWorldIcon(this);
            }
        }
    }

    private void OnDestroy()
    {
        foreach (PlayerController playerController in visiblePlayers)
        {
            Remove(playerController);
        }
    }

    public void SetSprite(Sprite sprite)
    {
        this.sprite = sprite;
        onSpriteChanged?.Invoke(sprite);
    }

    public Sprite GetSprite()
    {
        return sprite;
    }

    /// <summary>
    /// Raised by SetSprite with the new sprite.
    /// </summary>
    public System.Action<Sprite> onSpriteChanged;
}
