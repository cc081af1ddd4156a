/*
 * Plays the looping bumper car engine event and feeds it a speed value. NetworkStart caches the
 * "VehicleSpeed" parameter id once so SetCurrentSpeed can set it by id. TurnEngineOn and
 * TurnEngineOff are guarded by the handle's validity, so repeated calls neither stack instances
 * nor act twice.
 */
using HawkNetworking;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

public class PlayerBumperCarSound : PlayerVehicleSound
{
    [SerializeField, EventRef]
    private string sound = "event:/Vehicles/Engine_BumperCar";

    private EventInstance soundInstance;
    private PARAMETER_ID soundInstance_VehicleSpeed;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        PARAMETER_DESCRIPTION vehicleSpeedParameter;
        RuntimeManager.GetEventDescription(sound).getParameterDescriptionByName("VehicleSpeed", out vehicleSpeedParameter);
        soundInstance_VehicleSpeed = vehicleSpeedParameter.id;
    }

    public void TurnEngineOn()
    {
        if (!soundInstance.isValid())
        {
            // Only starts the event if the created instance is valid.
            soundInstance = CreateAudioEvent(sound);

            if (soundInstance.isValid())
            {
                soundInstance.start();
            }
        }
    }

    public void TurnEngineOff()
    {
        if (soundInstance.isValid())
        {
            DestroyAudioEvent_Stop(soundInstance, STOP_MODE.ALLOWFADEOUT);
            // Clearing the handle makes isValid false, which lets a later TurnEngineOn create a
            // fresh instance.
            soundInstance.clearHandle();
        }
    }

    public void SetCurrentSpeed(float currentSpeed)
    {
        if (soundInstance.isValid())
        {
            soundInstance.setParameterByID(soundInstance_VehicleSpeed, currentSpeed);
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            // Stops without fade and releases, since the component is going away.
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }
}
