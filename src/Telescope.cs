/*
 * Shows a telescope overlay to a local player while they are inside the attached enter/exit
 * interaction. The interaction's enter and exit events, hooked in NetworkStart, build the canvas
 * from the prefab on the player's effects canvas and show it. On exit the canvas is hidden and
 * destroyed. loadedCanvases keeps one canvas per player, so a repeated enter adds no second
 * overlay.
 */
using HawkNetworking;

using System.Collections.Generic;

using UnityEngine;

#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.

public class Telescope : HawkNetworkBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract? actionInteract;
    [SerializeField]
    private UIElement? telecopeCanvasPrefab;

    /// <summary>
    /// An entry exists from successful creation until that player exits.
    /// </summary>
    private Dictionary<PlayerController, UIPlayerBasedCanvas> loadedCanvases = new Dictionary<PlayerController, UIPlayerBasedCanvas>();

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(actionInteract != null)
        {
            actionInteract!.onPlayerEntered += OnPlayerEntered;
            actionInteract!.onPlayerExited += OnPlayerExited;
        }
    }

    private void OnPlayerEntered(PlayerController playerController)
    {
        if(playerController && playerController.IsLocal())
        {
            if(!loadedCanvases.ContainsKey(playerController))
            {
                PlayerBasedUI? playerBasedUI = playerController!.GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    UIPlayerBasedEffectsCanvas? effectsCanvas = playerBasedUI!.GetUIEffectsCanvas();
                    if(effectsCanvas)
                    {
                        UIPlayerBasedCanvas? canvas = effectsCanvas!.Create(telecopeCanvasPrefab) as UIPlayerBasedCanvas;
                        if(canvas)
                        {
                            loadedCanvases.Add(playerController, canvas!);
                            canvas!.Show();
                        }
                    }
                }
            }
        }
    }

    private void OnPlayerExited(PlayerController playerController)
    {
        if(playerController && playerController.IsLocal())
        {
            // The entry is removed even when its canvas was already destroyed.
            if(loadedCanvases.TryGetValue(playerController, out UIPlayerBasedCanvas? canvas))
            {
                if(canvas)
                {
                    canvas.Hide();
                    Destroy(canvas!.gameObject);
                }

                loadedCanvases.Remove(playerController);
            }
        }
    }
}
