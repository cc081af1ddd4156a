/*
 * Base class for vehicle inputs that keeps the component enabled only while its PlayerVehicle is
 * enabled, syncing once at Start and then on each change event.
 */
using UnityEngine;

public abstract class PlayerVehicleInput<T> : ActionInteractInputMonoBehaviour<T> where T : struct, IInput
{
    protected PlayerVehicle playerVehicle = default;

    protected override void Start()
    {
        base.Start();
        playerVehicle = GetComponent<PlayerVehicle>();
        if (playerVehicle)
        {
            playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
            OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
        }
    }

    void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        enabled = bVehicleEnabled;
    }
}
