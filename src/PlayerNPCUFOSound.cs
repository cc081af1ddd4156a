/*
 * Drives a looping FMOD engine sound for a UFO and feeds it a speed taken from how far the object
 * moved in each physics step. TurnEngineOn creates and starts the event instance once, and Awake
 * can call it at startup. NetworkStart looks up the "VehicleSpeed" parameter ID, which FixedUpdate
 * writes on every fixed step while an instance exists. TurnEngineOff lets the sound fade out and
 * clears the handle, while OnDestroy stops and releases any instance still held.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;

public class PlayerNPCUFOSound : PlayerVehicleSound
{
    [SerializeField, FMODUnity.EventRef]
    private string engineSound = "event:/Vehicles/Engine_UFO";
    [SerializeField]
    private bool bEngineOnAwake = false;

    private EventInstance engineInstance;
    private PARAMETER_ID engineInstance_VehicleSpeed;

    /// <summary>
    /// Last sampled position. It only advances while the engine instance is valid, so the first
    /// sample after the engine starts measures from whatever position was stored last, or from the
    /// origin.
    /// </summary>
    private Vector3 previousPosition;

    void Awake()
    {
        if (bEngineOnAwake)
        {
            TurnEngineOn();
        }
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        {
            PARAMETER_DESCRIPTION desc;
            FMODUnity.RuntimeManager.GetEventDescription(engineSound).getParameterDescriptionByName("VehicleSpeed", out desc);
            engineInstance_VehicleSpeed = desc.id;
        }
    }

    void OnDestroy()
    {
        if (engineInstance.isValid())
        {
            engineInstance.stop(STOP_MODE.IMMEDIATE);
            engineInstance.release();
        }
    }

    private void FixedUpdate()
    {
        if (engineInstance.isValid())
        {
            Vector3 currentPos = transform.position;
            Vector3 diff = currentPos - previousPosition;
            previousPosition = currentPos;

            // Speed here is distance per fixed step, not per second: moving 0.5 units in one step
            // sends 0.5 to the parameter.
            SetCurrentSpeed(diff.magnitude);
        }
    }

    private void SetCurrentSpeed(float speed)
    {
        if (!engineInstance.isValid())
            return;
        engineInstance.setParameterByID(engineInstance_VehicleSpeed, speed);
    }

    public void TurnEngineOn()
    {
        if (engineInstance.isValid())
            return;

        engineInstance = CreateAudioEvent(engineSound, true, true, true);
        if (engineInstance.isValid())
        {
            engineInstance.start();
        }
    }

    public void TurnEngineOff()
    {
        if (!engineInstance.isValid())
            return;

        DestroyAudioEvent_Stop(engineInstance, FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        // Clearing the handle makes isValid false, so a later TurnEngineOn creates a fresh
        // instance instead of returning early.
        engineInstance.clearHandle();
    }
}
