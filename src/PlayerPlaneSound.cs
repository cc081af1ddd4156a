/*
 * Plays a plane's FMOD engine loop and maps speed and throttle onto its "VehicleSpeed" and
 * "EngineLoad" parameters. TurnEngineOn resolves both parameter IDs once, then creates the
 * instance and starts it at speed 0. SetCurrentSpeedMPH, called by movement code or the cutscene
 * helpers, writes both parameters only while an instance exists. TurnEngineOff ends the instance
 * through a cue, while disabling the component stops it immediately.
 */
using FMOD.Studio;
using System.Diagnostics;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerPlaneSound : PlayerVehicleSound
{
    [Header("Events")]
    [SerializeField, FMODUnity.EventRef]
    private string vehicleEngineEvent = "event:/Vehicles/Engine_BiPlane";

    protected EventInstance e_VehicleEngine;
    protected PARAMETER_ID p_VehicleEngine_VehicleSpeed;
    protected PARAMETER_ID p_VehicleEngine_EngineLoad;

    /// <summary>
    /// Guards the parameter lookup so it runs once per component, and only when the engine is first
    /// turned on.
    /// </summary>
    private bool bLoadParameters = false;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void LoadParameters()
    {
        if (bLoadParameters)
            return;
        bLoadParameters = true;

        PARAMETER_DESCRIPTION desc;
        var engineEventDescription = FMODUnity.RuntimeManager.GetEventDescription(vehicleEngineEvent);
        engineEventDescription.getParameterDescriptionByName("VehicleSpeed", out desc);
        p_VehicleEngine_VehicleSpeed = desc.id;
        engineEventDescription.getParameterDescriptionByName("EngineLoad", out desc);
        p_VehicleEngine_EngineLoad = desc.id;
    }

    public void Start_Cutscene()
    {
        TurnEngineOn();
        // The engine must start first, because SetCurrentSpeedMPH ignores calls when there is no
        // valid instance.
        SetCurrentSpeedMPH(50f, true);
    }

    public void End_Cutscene()
    {
        TurnEngineOff();
        SetCurrentSpeedMPH(0f, false);
    }

    public virtual void TurnEngineOn()
    {
        if (e_VehicleEngine.isValid())
            return;
        LoadParameters();
        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0);
            e_VehicleEngine.start();
        }
    }

    public virtual void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
            return;
        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        e_VehicleEngine.clearHandle();
    }

    public void SetCurrentSpeedMPH(float mph, bool bEngineLoad)
    {
        if (!e_VehicleEngine.isValid())
            return;
        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, mph);
        // EngineLoad is 1 while accelerating and 0 otherwise.
        e_VehicleEngine.setParameterByID(p_VehicleEngine_EngineLoad, System.Convert.ToInt32(bEngineLoad));
    }

    private void Cleanup()
    {
        DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    /// <summary>
    /// Disabling the component stops the sound at once and clears the handle, so a later
    /// TurnEngineOn creates a new instance.
    /// </summary>
    private void OnDisable()
    {
        Cleanup();
    }
}
