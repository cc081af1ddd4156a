/*
 * Runs a vehicle's FMOD audio: an engine instance plus horn, reverse-beep, skidding and
 * thick-surface instances, each kept in an EventInstance field. Each instance is created when its
 * feature turns on and is stopped and handle-cleared when it turns off, so isValid() doubles as
 * the "currently playing" test. LoadParameters fills the engine and skidding parameter IDs and the
 * skidding GUID once, and it runs from TurnEngineOn. SetDamage and SetCurrentSpeedMPH cache their
 * values and push them into whichever instances exist. Thick-surface changes made on the server go
 * out by RPC so clients run the same setter, and OnDisable stops every held instance at once.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;
using Random = UnityEngine.Random;

[DisallowMultipleComponent]
public class PlayerVehicleRoadSound : PlayerVehicleSound
{
    #region RPCs
    /// <summary>
    /// Index returned by RegisterRPC in RegisterRPCs and used as the id passed to SendRPC; it holds
    /// 0 until registration.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_THICK_SURFACE;
    #endregion

    #region FMOD
    /// <summary>
    /// Inspector-editable FMOD event paths; the defaults here apply unless the serialized value
    /// differs.
    /// </summary>
    [Header("Events"), SerializeField, EventRef]
    private string vehicleEngineEvent = "event:/Vehicles/Engine_Car";
    [SerializeField, EventRef]
    private string vehicleHornEvent = "event:/Vehicles/Horns/CarHorn_1";
    [SerializeField, EventRef]
    private string vehicleCrashEvent = "event:/Impacts/Impacts_CarCrash";
    [SerializeField, EventRef]
    private string vehicleReverseBeepEvent = "event:/Vehicles/Vehicle_Reversing_Beeps";
    [SerializeField, EventRef]
    private string vehicleSkiddingEvent = "event:/Vehicles/Vehicle_Skidding";
    [SerializeField, EventRef]
    private string vehicleSkidGroundEvent = "event:/Vehicles/Vehicle_Skid_Ground";
    [SerializeField, EventRef]
    private string vehicleThickSnowEvent = "event:/Vehicles/Vehicle_ThickSnow";

    /// <summary>
    /// Invoked with true only when a horn instance is actually created and started, and with false
    /// only when a live one is stopped, so repeated calls with the same state raise nothing.
    /// </summary>
    public Action<bool> onHornChanged;

    [Header("Settings")]
    [SerializeField]
    private bool bAllowHorn = true;
    [SerializeField]
    private bool bAllowReverseBeep;
    [SerializeField]
    private bool bAllowCrashEvent = true;

    /// <summary>
    /// A valid handle means the engine sound exists; TurnEngineOn and TurnEngineOff use it to
    /// ignore repeated calls.
    /// </summary>
    private EventInstance e_VehicleEngine;
    /// <summary>
    /// Parameter IDs cached by LoadParameters so per-update calls can use setParameterByID instead
    /// of name lookups.
    /// </summary>
    private PARAMETER_ID p_VehicleEngine_VehicleSpeed;
    private PARAMETER_ID p_VehicleEngine_IsEngineOn;
    private PARAMETER_ID p_VehicleEngine_EngineLoad;
    private PARAMETER_ID p_VehicleEngine_VehicleDamage;

    /// <summary>
    /// Held instances; each is clearHandle'd after stopping so isValid() reads false and the next
    /// "on" call builds a fresh one.
    /// </summary>
    private EventInstance e_VehicleHorn;
    private EventInstance e_VehicleReverseBeep;
    private EventInstance e_VehicleSkidding;
    private EventInstance e_VehicleThickSurface;
    private PARAMETER_ID p_VehicleSkidding_VehicleSpeed;

    /// <summary>
    /// Parameter name shared by the engine, horn and reverse-beep events; horn and beep set it by
    /// name, the engine by cached ID.
    /// </summary>
    private static string FMOD_DAMAGE_PARAMETER = "VehicleDamage";

    /// <summary>
    /// Last surface thick-surface audio was set up for; a different surface while still driving
    /// through forces a rebuild.
    /// </summary>
    private WobblySurface previousThickSurface = WobblySurface.General;

    /// <summary>
    /// GUID of the skidding event, resolved in LoadParameters and passed to CreateAudioEvent by
    /// SetSkidding.
    /// </summary>
    private Guid vehicleSkiddingEvent_GUID;
    private bool bLoadedParameters;
    private void LoadParameters()
    {
        // The flag is set before any lookup, so the body runs at most once per component.
        if (bLoadedParameters) return;
        bLoadedParameters = true;

        vehicleSkiddingEvent_GUID = RuntimeManager.PathToGUID(vehicleSkiddingEvent);

        PARAMETER_DESCRIPTION parameterDescription;

        // Four engine parameters are read from one description, then the same variables are reused
        // for the skidding event.
        EventDescription eventDescription = RuntimeManager.GetEventDescription(vehicleEngineEvent);
        eventDescription.getParameterDescriptionByName("VehicleSpeed", out parameterDescription);
        p_VehicleEngine_VehicleSpeed = parameterDescription.id;
        eventDescription.getParameterDescriptionByName("IsEngineOn", out parameterDescription);
        p_VehicleEngine_IsEngineOn = parameterDescription.id;
        eventDescription.getParameterDescriptionByName("EngineLoad", out parameterDescription);
        p_VehicleEngine_EngineLoad = parameterDescription.id;
        eventDescription.getParameterDescriptionByName(FMOD_DAMAGE_PARAMETER, out parameterDescription);
        p_VehicleEngine_VehicleDamage = parameterDescription.id;

        eventDescription = RuntimeManager.GetEventDescription(vehicleSkiddingEvent);
        eventDescription.getParameterDescriptionByName("VehicleSpeed", out parameterDescription);
        p_VehicleSkidding_VehicleSpeed = parameterDescription.id;

        // Picked once per component from -0.08 to 0.08 and added to the engine pitch in
        // TurnEngineOn; e.g. base pitch 1.0 with offset -0.05 plays at 0.95.
        randomPitchOffset = Random.Range(-.08f, .08f);
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        // Base RPCs register first, then the thick-surface handler's index is stored.
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_THICK_SURFACE = networkObject.RegisterRPC(ClientUpdateThickSurface);
    }

    #endregion

    /// <summary>
    /// Latest damage, starting at short.MaxValue; copied into engine, horn and reverse-beep
    /// instances at creation and updated by SetDamage.
    /// </summary>
    short damage = short.MaxValue;

    #region Interface
    public void Start_Cutscene()
    {
        // Ignition is bypassed and a fixed 50 mph with engine load is pushed, regardless of how
        // the vehicle is actually moving.
        TurnEngineOn(true);
        SetCurrentSpeedMPH(50.0f, true);
    }
    public void End_Cutscene()
    {
        // Reverses Start_Cutscene: engine torn down and speed set to 0 with load flag true.
        TurnEngineOff();
        SetCurrentSpeedMPH(0.0f, true);
    }

    public void Horn(bool bHornOn)
    {
        if (!bAllowHorn)
        {
            return;
        }

        // Creating only when no instance exists makes repeated Horn(true) calls no-ops, so
        // onHornChanged fires once per press.
        if (bHornOn)
        {
            if (!e_VehicleHorn.isValid())
            {
                e_VehicleHorn = CreateAudioEvent(vehicleHornEvent, true, true, true);
                if (e_VehicleHorn.isValid())
                {
                    // Damage is applied before start so the horn begins with the current value.
                    e_VehicleHorn.setParameterByName(FMOD_DAMAGE_PARAMETER, damage);
                    e_VehicleHorn.start();
                    onHornChanged?.Invoke(true);
                }
            }
        }
        else if (e_VehicleHorn.isValid())
        {
            DestroyAudioEvent_Stop(e_VehicleHorn);
            e_VehicleHorn.clearHandle();
            onHornChanged?.Invoke(false);
        }
    }

    public void SetDrivingThroughThickSurface(bool bDrivingThrough, WobblySurface wobblySurface)
    {
        // Without a network object the call is ignored completely, so no local audio plays and
        // nothing is sent.
        if (networkObject == null)
        {
            return;
        }

        // Set only when the audible state changes, so unchanged calls send no RPC.
        bool bSendRPC = false;

        if (!bDrivingThrough)
        {
            if (e_VehicleThickSurface.isValid())
            {
                DestroyAudioEvent_Stop(e_VehicleThickSurface);
                e_VehicleThickSurface.clearHandle();
                bSendRPC = true;
            }
        }
        else
        {
            // Rebuilds when no instance exists or the surface changed; the same surface again does
            // nothing and sends nothing.
            if (!e_VehicleThickSurface.isValid() || previousThickSurface != wobblySurface)
            {
                previousThickSurface = wobblySurface;

                string thickSurfaceEvent = null;

                if (e_VehicleThickSurface.isValid())
                {
                    DestroyAudioEvent_Stop(e_VehicleThickSurface);
                    e_VehicleThickSurface.clearHandle();
                }

                // Only Snow has an event; any other surface leaves thickSurfaceEvent null, so the
                // old sound stops with nothing replacing it while the RPC still goes out, e.g.
                // Snow to General broadcasts (true, General).
                if (wobblySurface == WobblySurface.Snow)
                {
                    thickSurfaceEvent = vehicleThickSnowEvent;
                }

                if (thickSurfaceEvent != null)
                {
                    e_VehicleThickSurface = CreateAudioEvent(thickSurfaceEvent, true, true, false);
                    e_VehicleThickSurface.start();
                }
                bSendRPC = true;
            }
        }

        // send out an RPC to clients
        if (bSendRPC && networkObject.IsServer())
        {
            // Only the server broadcasts; the surface travels as a byte, and
            // ClientUpdateThickSurface reads the bool then the byte in this order.
            networkObject.SendRPC(RPC_CLIENT_UPDATE_THICK_SURFACE, RPCRecievers.All, bDrivingThrough, (byte)wobblySurface);
        }
    }

    public void SetSkidding(bool bSkidding, WobblySurface wobblySurface)
    {
        if (bSkidding)
        {
            // The instance is created once per skid and reused while bSkidding stays true.
            if (!e_VehicleSkidding.isValid())
            {
                e_VehicleSkidding = CreateAudioEvent(vehicleSkiddingEvent_GUID, true, true, true);
                if (e_VehicleSkidding.isValid())
                {
                    e_VehicleSkidding.start();
                }
            }

            // SkidSurface is set on every call while skidding, so a surface change mid-skid
            // retargets the running instance instead of restarting it.
            if (e_VehicleSkidding.isValid())
            {
                e_VehicleSkidding.setParameterByName("SkidSurface", (byte)wobblySurface);
            }
        }
        else
        {
            if (e_VehicleSkidding.isValid())
            {
                DestroyAudioEvent_Stop(e_VehicleSkidding);
                e_VehicleSkidding.clearHandle();
            }
        }
    }

    public void PlayVehicleSkidGround(WobblySurface wobblySurface)
    {
        // One-shot: configured with the surface and the speed cached by the last
        // SetCurrentSpeedMPH, started, then handed to DestroyAudioEvent with no handle kept.
        EventInstance instance = CreateAudioEvent(vehicleSkidGroundEvent, true, true, true);
        if (instance.isValid())
        {
            instance.setParameterByName("SkidSurface", (byte)wobblySurface);
            instance.setParameterByName("VehicleSpeed", previousMPH);
            instance.start();
            DestroyAudioEvent(instance);
        }
    }

    public void SetReverseBeeping(bool bReverseBeeping)
    {
        if (!bAllowReverseBeep)
        {
            return;
        }

        // Same create-once and stop-and-clear pattern as Horn, without a change callback.
        if (bReverseBeeping)
        {
            if (!e_VehicleReverseBeep.isValid())
            {
                e_VehicleReverseBeep = CreateAudioEvent(vehicleReverseBeepEvent, true, true, true);
                if (e_VehicleReverseBeep.isValid())
                {
                    e_VehicleReverseBeep.setParameterByName(FMOD_DAMAGE_PARAMETER, damage);
                    e_VehicleReverseBeep.start();
                }
            }
        }
        else if (e_VehicleReverseBeep.isValid())
        {
            DestroyAudioEvent_Stop(e_VehicleReverseBeep);
            e_VehicleReverseBeep.clearHandle();
        }
    }

    public void TurnEngineOn(bool bBypassEngineIgnition)
    {
        // An existing instance means the engine is already on; the call returns without touching
        // IsEngineOn.
        if (e_VehicleEngine.isValid())
            return;

        // Parameter IDs are needed for the setParameterByID calls below, so they load before the
        // first engine instance.
        LoadParameters();

        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);
        if (e_VehicleEngine.isValid())
        {
            // Subclass hook runs on the fresh instance before its parameters are set and before
            // start.
            OnEngineTurnedOn(e_VehicleEngine);

            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0.0f);
            // IsEngineOn gets 1 when ignition is bypassed and 0 otherwise, since
            // Convert.ToInt32(true) is 1.
            e_VehicleEngine.setParameterByID(p_VehicleEngine_IsEngineOn, Convert.ToInt32(bBypassEngineIgnition));
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleDamage, damage);
            float pitch = 0.0f;
            // The event's current pitch is read and shifted by the per-component random offset.
            e_VehicleEngine.getPitch(out pitch);
            e_VehicleEngine.setPitch(pitch + randomPitchOffset);
            e_VehicleEngine.start();
        }
    }

    /// <summary>
    /// Empty hooks for subclasses; OnEngineTurnedOff receives the instance while its handle is
    /// still valid.
    /// </summary>
    protected virtual void OnEngineTurnedOn(EventInstance engineInstance) { }
    protected virtual void OnEngineTurnedOff(EventInstance engineInstance) { }

    public void SetDamage(short damage)
    {
        // Cached even with no instances so later-created engine, horn and beep pick it up;
        // skidding and thick-surface events never receive damage.
        this.damage = damage;
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleDamage, damage);
        }
        if (e_VehicleHorn.isValid())
        {
            e_VehicleHorn.setParameterByName(FMOD_DAMAGE_PARAMETER, damage);
        }
        if (e_VehicleReverseBeep.isValid())
        {
            e_VehicleReverseBeep.setParameterByName(FMOD_DAMAGE_PARAMETER, damage);
        }
    }

    public void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
            return;

        OnEngineTurnedOff(e_VehicleEngine);
        // The engine is torn down through the cue variant rather than a stop, then its handle is
        // cleared so TurnEngineOn can build a new one.
        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        e_VehicleEngine.clearHandle();
    }

    public void Crash(float vehicleSpeed)
    {
        if (!bAllowCrashEvent)
        {
            return;
        }

        // Fire-and-forget: created directly, placed at the vehicle's current position, started and
        // released, so Cleanup never touches it.
        EventInstance eventInstance = RuntimeManager.CreateInstance(vehicleCrashEvent);
        if (eventInstance.isValid())
        {
            eventInstance.setParameterByName("VehicleSpeed", vehicleSpeed);
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            eventInstance.start();
            eventInstance.release();
        }
    }

    #endregion

    /// <summary>
    /// Last speed passed in; read by PlayVehicleSkidGround.
    /// </summary>
    private float previousMPH = 0.0f;
    public void SetCurrentSpeedMPH(float mph, bool bEngineLoad)
    {
        // E.g. SetCurrentSpeedMPH(30, false) caches 30, sets engine VehicleSpeed 30 and EngineLoad
        // 0, and sends 30 to skidding and thick-surface if they exist.
        previousMPH = mph;
        if (e_VehicleEngine.isValid())
        {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, mph);
            e_VehicleEngine.setParameterByID(p_VehicleEngine_EngineLoad, Convert.ToInt32(bEngineLoad));
        }

        if (e_VehicleSkidding.isValid())
        {
            e_VehicleSkidding.setParameterByID(p_VehicleSkidding_VehicleSpeed, mph);
        }

        if (e_VehicleThickSurface.isValid())
        {
            e_VehicleThickSurface.setParameterByName("VehicleSpeed", mph);
        }
    }

    /// <summary>
    /// Filled by LoadParameters; 0 until then.
    /// </summary>
    float randomPitchOffset;

    private void Cleanup()
    {
        // All five held instances are stopped immediately and their handles cleared.
        DestroyAudioEvent_Stop(e_VehicleEngine, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();

        DestroyAudioEvent_Stop(e_VehicleHorn, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleHorn.clearHandle();

        DestroyAudioEvent_Stop(e_VehicleReverseBeep, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleReverseBeep.clearHandle();

        DestroyAudioEvent_Stop(e_VehicleSkidding, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleSkidding.clearHandle();

        DestroyAudioEvent_Stop(e_VehicleThickSurface, FMOD.Studio.STOP_MODE.IMMEDIATE);
        e_VehicleThickSurface.clearHandle();
    }

    private void OnDisable()
    {
        // Disabling the component cuts every held sound.
        Cleanup();
    }

    private void ClientUpdateThickSurface(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the change before sending, so it returns here to avoid
        // running it twice.
        if (networkObject.IsServer())
            return;

        // Read order must match SendRPC's arguments: bool first, then the surface byte.
        bool bDrivingThrough = reader.ReadBoolean();
        WobblySurface wobbly = (WobblySurface)reader.ReadByte();

        // Reusing the setter plays the same audio on the client; SendRPC inside it is server-only,
        // so nothing is re-sent.
        SetDrivingThroughThickSurface(bDrivingThrough, wobbly);
    }
}
