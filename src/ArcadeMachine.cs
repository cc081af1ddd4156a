/*
 * Links a seat-style enter/exit interaction to an arcade game. Awake subscribes two handlers to
 * the required interaction component, but only if that component is found. When a player enters,
 * the server switches the interaction off, and on the entering player's own machine the game
 * starts. Exiting switches the interaction back on and stops the game for that local player.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class ArcadeMachine : HawkNetworking.HawkNetworkBehaviour
{
    [SerializeField]
    ArcadeMachineGame game;

    ActionEnterExitInteract actionEnterExitInteract;

    protected override void Awake()
    {
        base.Awake();

        actionEnterExitInteract = GetComponent<ActionEnterExitInteract>();
        if (actionEnterExitInteract)
        {
            actionEnterExitInteract.onPlayerEntered += OnPlayerEntered;
            actionEnterExitInteract.onPlayerExited += OnPlayerExited;
        }
    }

    void OnPlayerEntered(PlayerController playerController)
    {
        if (networkObject.IsServer() && actionEnterExitInteract)
            actionEnterExitInteract.SetInteractable(false, false);

        if (playerController.IsLocal() && game)
            game.StartGame(playerController);
    }

    void OnPlayerExited(PlayerController playerController)
    {
        if (networkObject.IsServer() && actionEnterExitInteract)
            actionEnterExitInteract.SetInteractable(true, false);

        if (playerController.IsLocal() && game)
            game.StopGame(playerController);
    }
}
