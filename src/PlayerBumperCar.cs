/*
 * Ties a bumper car's engine state to whether it has a driver. A driver arriving turns the engine
 * on and leaving turns it off. Each switch flips bEngineOn, calls SetVehicleEnabled and starts or
 * stops the engine sound. The movement component reads IsEngineOn to decide whether to send its
 * updates.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerBumperCarMovement))]
[RequireComponent(typeof(PlayerBumperCarInput))]
[RequireComponent(typeof(PlayerBumperCarSound))]
public class PlayerBumperCar : PlayerVehicle
{
    protected override void Awake()
    {
        base.Awake();

        bumperSound = GetComponent<PlayerBumperCarSound>();
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    public void TurnEngineOn()
    {
        // Returns early when already on, so repeated driver events don't restart the sound or
        // re-enable the vehicle.
        if (bEngineOn)
        {
            return;
        }

        bEngineOn = true;

        SetVehicleEnabled(true, true);

        if (bumperSound)
        {
            bumperSound.TurnEngineOn();
        }
    }

    public void TurnEngineOff()
    {
        // Same guard in reverse: turning off twice does nothing the second time.
        if (!bEngineOn)
        {
            return;
        }

        bEngineOn = false;

        SetVehicleEnabled(false, true);

        if (bumperSound)
        {
            bumperSound.TurnEngineOff();
        }
    }

    public bool IsEngineOn()
    {
        return bEngineOn;
    }

    private PlayerBumperCarSound bumperSound;
    private bool bEngineOn;
}
