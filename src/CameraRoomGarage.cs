/*
 * Extends the look-at camera room so that, while the room is set up on a gameplay camera, the
 * player's interactor input is disabled and locked whenever an action has been entered. SetupRoom
 * subscribes to the interactor's entered-action event and applies the lock at once if an action is
 * already entered. UnsetupRoom unsubscribes, releases the lock and re-enables input.
 */
using UnityEngine;

/// <summary>
/// A camera room that locks the player's interactor input while an action is entered.
/// </summary>
public class CameraRoomGarage : CameraRoomLookAt
{
    public override void SetupRoom(GameplayCamera gameplayCamera)
    {
        base.SetupRoom(gameplayCamera);

        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
            if (interactor)
            {
                // UnsetupRoom must remove this handler with the same method reference, or it keeps
                // firing after the room is gone.
                interactor.onEnteredAction += OnEnteredAction;

                // If we've entered an action already, lock the controls
                if (interactor.HasEnteredAction())
                {
                    interactor.SetInteratorInputEnabled(false);
                    // The room itself is the lock key, matching the UnlockInputEnabled(this) calls
                    // elsewhere in the class.
                    interactor.LockInputEnabled(this);
                }
            }
        }
    }

    public override void UnsetupRoom(GameplayCamera gameplayCamera)
    {
        base.UnsetupRoom(gameplayCamera);

        PlayerController playerController = gameplayCamera.GetPlayerController();
        if (playerController)
        {
            PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
            if (interactor)
            {
                interactor.onEnteredAction -= OnEnteredAction;
                interactor.UnlockInputEnabled(this);
                interactor.SetInteratorInputEnabled(true);
            }
        }
    }

    /// <summary>
    /// Unlocks before disabling and relocking, which leaves input disabled and locked under this
    /// room's key, the same state SetupRoom produces.
    /// </summary>
    private void OnEnteredAction(PlayerController playerController, IActionEnterExitInteract actionEnterExit)
    {
        PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
        if (interactor)
        {
            interactor.UnlockInputEnabled(this);
            interactor.SetInteratorInputEnabled(false);
            interactor.LockInputEnabled(this);
        }
    }
}
