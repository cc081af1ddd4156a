/*
 * Makes a ball a land vehicle that requires its movement, input and sound components, and on each
 * driver change calls SetVehicleEnabled with the new driver and false.
 */
using UnityEngine;

[RequireComponent(typeof(PlayerBallMovement))]
[RequireComponent(typeof(PlayerBallInput))]
[RequireComponent(typeof(PlayerBallSound))]
public class PlayerBallVehicle: PlayerVehicleLand
{
    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);
        SetVehicleEnabled(currentDriver, false);
    }
}
