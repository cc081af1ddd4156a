/*
 * Enables a hoverboard while it has a driver and disables it when the driver leaves. The movement
 * and sound components do the riding work, and this class only passes the driver state on through
 * SetVehicleEnabled.
 */
using UnityEngine;
using HawkNetworking;

[RequireComponent(typeof(PlayerHoverboardInput))]
[RequireComponent(typeof(PlayerHoverboardMovement))]
public class PlayerHoverboard : PlayerVehicleLand
{
    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (currentDriver)
        {
            SetVehicleEnabled(true, false);
        }
        else
        {
            SetVehicleEnabled(false, false);
        }
    }
}
