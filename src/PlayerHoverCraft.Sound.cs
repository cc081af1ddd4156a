/*
 * Plays the looping hovercraft engine event and sets its "VehicleSpeed" parameter from the
 * movement code. Start and stop are guarded by the handle's validity so repeated calls are
 * harmless. Disabling the component stops and releases the instance at once, and NetworkStart
 * turns off the water impact sound for this vehicle.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerHoverCraftSound : PlayerVehicleSound
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string engineSound = "event:/Vehicles/Engine_Hovercraft";

    private FMOD.Studio.EventInstance engineInstance;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        SetVehicleWaterImpactOn(VehicleWaterEnterExitSound.None);
    }

    private void OnDisable()
    {
        if (engineInstance.isValid())
        {
            engineInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            engineInstance.release();
            engineInstance.clearHandle();
        }
    }

    public void StartEngineSound()
    {
        if (engineInstance.isValid())
        {
            return;
        }

        engineInstance = CreateAudioEvent(engineSound);
        engineInstance.start();
    }

    public void StopEngineSound()
    {
        if (!engineInstance.isValid())
        {
            return;
        }

        DestroyAudioEvent_TriggerCue(engineInstance);
        // Clearing the handle lets a later StartEngineSound create a fresh instance.
        engineInstance.clearHandle();
    }

    public void SetEngineSpeed(float currentSpeed)
    {
        if (!engineInstance.isValid())
        {
            return;
        }

        engineInstance.setParameterByName("VehicleSpeed", currentSpeed);
    }
}
