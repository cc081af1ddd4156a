/*
 * Switches the bumper boat's engine on when a driver is assigned and off when the seat empties,
 * enabling or disabling the vehicle and raising onEngineOn or onEngineOff. The bEngineOn flag
 * makes each event fire once per transition, even if the driver-changed callback repeats.
 * PlayerBumperBoatMovement listens to these events to engage or release its steering joint.
 */
using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// This is the default for the Bumper Boat.
/// </summary>
[RequireComponent(typeof(PlayerBumperBoatMovement))]
[RequireComponent(typeof(PlayerBumperBoatInput))]
public class PlayerBumperBoat : PlayerVehicleSea
{
    #region [Public Declarations]
    /// <summary>
    /// Subscribed by PlayerBumperBoatMovement.Awake to restore the joint rotation drive.
    /// </summary>
    public Action onEngineOn;
    public Action onEngineOff;
    #endregion

    #region [Private Declarations]
    private bool bEngineOn;
    #endregion

    #region [Private Callbacks]
    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        // Switching from one driver to another keeps the engine on, and no event is raised.
        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }
    #endregion

    #region [Private Methods]
    private void TurnEngineOn()
    {
        // Only do once!
        if (bEngineOn)
        {
            return;
        }

        bEngineOn = true;
        SetVehicleEnabled(true, true);
        onEngineOn?.Invoke();
    }

    private void TurnEngineOff()
    {
        // Only do once!
        if (!bEngineOn)
        {
            return;
        }

        bEngineOn = false;
        SetVehicleEnabled(false, true);
        onEngineOff?.Invoke();
    }
    #endregion
}
