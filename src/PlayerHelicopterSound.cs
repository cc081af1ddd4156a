/*
 * Plays a looping helicopter engine sound through FMOD and drives its VehicleSpeed parameter with
 * the acceleration value passed in. The event instance handle serves as the on/off state: a valid
 * handle means the engine sound exists.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;

public class PlayerHelicopterSound : PlayerVehicleSound
{
    [Header("Events")]
    [EventRef]
    [SerializeField]
    private string vehicleEngineEvent = "event:/Vehicles/Engine_SmallHelicopter";

    private FMOD.Studio.EventInstance e_VehicleEngine;

    private FMOD.Studio.PARAMETER_ID p_VehicleEngine_VehicleSpeed;

    /// <summary>
    /// Looks up the VehicleSpeed parameter id once, so later updates can set it by id.
    /// </summary>
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        FMOD.Studio.PARAMETER_DESCRIPTION outDescription;
        FMODUnity.RuntimeManager.GetEventDescription(vehicleEngineEvent).getParameterDescriptionByName("VehicleSpeed", out outDescription);
        p_VehicleEngine_VehicleSpeed = outDescription.id;
    }

    public void TurnEngineOn()
    {
        if (e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);

        // Starts the parameter at 0 so the sound begins from idle.
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0.0f);
            e_VehicleEngine.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        // Clearing the handle makes isValid false, so a later TurnEngineOn creates a fresh
        // instance.
        e_VehicleEngine.clearHandle();
    }

    public void SetCurrentSpeed(float currentSpeed)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, currentSpeed);
    }

    /// <summary>
    /// Stops with STOP_MODE.IMMEDIATE, cutting the sound; used on disable and when the vehicle is
    /// destroyed.
    /// </summary>
    public void Cleanup()
    {
        DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    private void OnDisable()
    {
        Cleanup();
    }
}
