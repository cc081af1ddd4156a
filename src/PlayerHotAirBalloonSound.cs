/*
 * Plays the balloon's looping engine sound through FMOD. It creates the event instance when the
 * engine turns on and releases it when the engine turns off or the component is disabled, and it
 * feeds movement into the VehicleSpeed parameter.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;

public class PlayerHotAirBalloonSound : PlayerVehicleSound
{
    [Header("Events")]
    [SerializeField, EventRef]
    string vehicleEngineEvent = "event:/Vehicles/Engine_HotAirBalloon";

    FMOD.Studio.EventInstance e_VehicleEngine;
    FMOD.Studio.PARAMETER_ID p_VehicleEngine_VehicleSpeed;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        FMODUnity.RuntimeManager.GetEventDescription(this.vehicleEngineEvent).getParameterDescriptionByName("VehicleSpeed", out FMOD.Studio.PARAMETER_DESCRIPTION paramDesc);
        // The parameter ID is looked up once here, so each speed update can set it by ID.
        this.p_VehicleEngine_VehicleSpeed = paramDesc.id;
    }

    public void SetCurrentSpeed(float currentSpeed)
    {
        if (!this.e_VehicleEngine.isValid())
            return;

        this.e_VehicleEngine.setParameterByID(this.p_VehicleEngine_VehicleSpeed, currentSpeed);
    }

    public void TurnEngineOn()
    {
        // A repeat call while an instance is live does nothing, so the sound is never doubled.
        if (this.e_VehicleEngine.isValid())
            return;

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0);
            e_VehicleEngine.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
            return;

        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        // Clearing the handle makes isValid false. SetCurrentSpeed then ignores updates, and
        // TurnEngineOn can create a fresh instance.
        e_VehicleEngine.clearHandle();
    }

    void Cleanup()
    {
        DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    void OnDisable()
    {
        Cleanup();
    }
}
