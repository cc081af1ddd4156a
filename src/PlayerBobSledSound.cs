/*
 * Drives a looping sled engine sound whose forward speed, sideways speed and grounded parameters
 * are set by ID. NetworkStart looks up the three parameter IDs from the event description once.
 * TurnEngineOn and TurnEngineOff create and stop the instance, and UpdateSpeed only has an effect
 * while that instance exists.
 */
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

public class PlayerBobSledSound : PlayerVehicleSound
{
    [SerializeField] string sound = "event:/Vehicles/Engine_Tabogon";
    EventInstance soundInstance;

    PARAMETER_ID soundInstance_CurrentSpeedZ;
    PARAMETER_ID soundInstance_CurrentSpeedX;
    PARAMETER_ID soundInstance_IsGrounded;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        //Parameters
        PARAMETER_DESCRIPTION description;
        EventDescription eventDescription = RuntimeManager.GetEventDescription(sound);
        eventDescription.getParameterDescriptionByName("VehicleSpeed", out description);
        soundInstance_CurrentSpeedZ = description.id;
        eventDescription.getParameterDescriptionByName("VelocityX", out description);
        soundInstance_CurrentSpeedX = description.id;
        eventDescription.getParameterDescriptionByName("IsGrounded", out description);
        soundInstance_IsGrounded = description.id;
    }

    void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    public void UpdateSpeed (float forwardSpeed, float rightSpeed, bool bGrounded)
    {
        SetCurrentSpeed(forwardSpeed, rightSpeed, bGrounded);
    }

    public void TurnEngineOn()
    {
        // Repeated calls start only one loop, because an existing instance makes this return
        // early.
        if (soundInstance.isValid())
            return;
        soundInstance = CreateAudioEvent(sound, true, true);
        if (soundInstance.isValid())
        {
            soundInstance.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!soundInstance.isValid())
            return;
        DestroyAudioEvent_Stop(soundInstance);
        // Clearing the handle makes isValid false, which lets a later TurnEngineOn create a new
        // instance.
        soundInstance.clearHandle();
    }

    void SetCurrentSpeed (float forwardSpeed, float rightSpeed, bool bGrounded)
    {
        if (soundInstance.isValid())
        {
            // Both speeds are scaled by 100, and the grounded flag is sent as 1 or 0.
            soundInstance.setParameterByID(soundInstance_CurrentSpeedZ, forwardSpeed * 100f);
            soundInstance.setParameterByID(soundInstance_CurrentSpeedX, rightSpeed * 100f);
            soundInstance.setParameterByID(soundInstance_IsGrounded, System.Convert.ToSingle(bGrounded));
        }
    }
}
