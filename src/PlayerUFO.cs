/*
 * Holds a UFO's engine on/off state and keeps the engine sound, the vehicle's enabled state and
 * listeners in step with it. Repeated calls with the same state return early, so the sound,
 * SetVehicleEnabled and the onEngineOn or onEngineOff callback each fire once per real change, in
 * that order.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerUFOMovement))]
[RequireComponent(typeof(PlayerUFOInput))]
[RequireComponent(typeof(PlayerUFOSound))]
public class PlayerUFO : PlayerVehicleAir
{
    public System.Action onEngineOn;
    public System.Action onEngineOff;

    private bool bEngineOn = false;

    public void TurnEngineOn()
    {
        if (bEngineOn)
            return;

        bEngineOn = true;

        var ufoSound = GetComponent<PlayerUFOSound>();
        if (ufoSound)
        {
            ufoSound.SetEngineOn(true);
        }

        SetVehicleEnabled(true);

        onEngineOn?.Invoke();
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn)
            return;

        bEngineOn = false;

        var ufoSound = GetComponent<PlayerUFOSound>();
        if (ufoSound)
        {
            ufoSound.SetEngineOn(false);
        }

        SetVehicleEnabled(false);

        onEngineOff?.Invoke();
    }

    public bool IsEngineOn()
    {
        return bEngineOn;
    }
}
