/*
 * Enables a buffered-input component only while its ActionEnterExitInteract, found in the
 * children, has a driver. Start applies the current driver state once and then follows driver
 * changes. Control calls from the base class pass through only for the driving player.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public abstract class ActionInteractInputMonoBehaviour<T> : InputBufferMonoBehaviour<T> where T : struct, IInput
{
    protected ActionEnterExitInteract actionEnterExitInteract;

    protected virtual void Start()
    {
        actionEnterExitInteract = GetComponentInChildren<ActionEnterExitInteract>();
        if(actionEnterExitInteract)
        {
            // Applies the state at startup, since the event only reports later changes; null is
            // passed as the previous driver because there is no earlier state.
            OnDriverChanged(actionEnterExitInteract, null, actionEnterExitInteract.GetDriverController());
            actionEnterExitInteract.onDriverChanged += OnDriverChanged;
        }
    }

    private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // A null driver converts to false, so the component, and with it the Update that polls
        // input, runs only while someone is driving.
        enabled = currentDriver;
    }

    public override void EnableControls(PlayerController playerController)
    {
        // Calls for any player other than the current driver are ignored, so other players cannot
        // toggle or reset this input.
        if (IsPlayerControllerDriver(playerController))
        {
            base.EnableControls(playerController);
        }
    }

    public override void ResetControls(PlayerController playerController)
    {
        if (IsPlayerControllerDriver(playerController))
        {
            base.ResetControls(playerController);
        }
    }

    public override void DisableControls(PlayerController playerController)
    {
        if (IsPlayerControllerDriver(playerController))
        {
            base.DisableControls(playerController);
        }
    }

    public bool IsPlayerControllerDriver(PlayerController playerController)
    {
        // False when there is no player, no interact component was found in the children, or
        // someone else is driving.
        return playerController && actionEnterExitInteract && actionEnterExitInteract.GetDriverController() == playerController;
    }

    public PlayerController GetDriverController()
    {
        if (actionEnterExitInteract != null)
        {
            return actionEnterExitInteract.GetDriverController();
        }
        return null;
    }

    public CameraFocus GetCameraFocus()
    {
        if(actionEnterExitInteract)
        {
            return actionEnterExitInteract.GetCameraFocus();
        }
        return null;
    }
}
