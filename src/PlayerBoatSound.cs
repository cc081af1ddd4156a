/*
 * Plays the boat's engine loop and impact sounds through FMOD. NetworkStart looks up the speed
 * parameter once, TurnEngineOn and TurnEngineOff create and release a single looping engine event,
 * and SetCurrentSpeedMPH feeds it speed while it exists. The server decides impact sounds, plays
 * them locally and sends the surface type to clients in a one-byte RPC, which clients replay
 * through the same internal method.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// This script is used for boat sound handling.
/// </summary>
[DisallowMultipleComponent]
public class PlayerBoatSound : PlayerVehicleSound
{
    #region [Declarations]
    [Header("Events")]
    [SerializeField, EventRef] private string vehicleEngineEvent = "event:/Vehicles/Engine_Motorboat";
    [SerializeField, EventRef] private string vehicleImpactEvent = "event:/Impacts/Impacts_Boat_Small";
    
    private byte RPC_CLIENT_PLAY_IMPACT;

    // FMOD
    private EventInstance e_VehicleEngine;
    /// <summary>
    /// Cached ID of the engine's "VehicleBoatSpeed" parameter, set in NetworkStart and used by
    /// TurnEngineOn and SetCurrentSpeedMPH.
    /// </summary>
    private PARAMETER_ID p_VehicleEngine_VehicleSpeed;
    #endregion

    #region [Public Methods]
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_IMPACT = networkObject.RegisterRPC(ClientPlayImpact);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        RuntimeManager.GetEventDescription(vehicleEngineEvent).getParameterDescriptionByName("VehicleBoatSpeed", out PARAMETER_DESCRIPTION desc);
        p_VehicleEngine_VehicleSpeed = desc.id;

        SetVehicleWaterImpactOn(VehicleWaterEnterExitSound.Enter);
        SetIsBoat(true);
    }

    public void TurnEngineOn()
    {
        // Only do once
        if (e_VehicleEngine.isValid())
        {
            return;
        }

        // Start engine
        e_VehicleEngine = CreateAudioEvent(vehicleEngineEvent, true, true, true);
        if (e_VehicleEngine.isValid()) {
            e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, 0.0f);
            e_VehicleEngine.start();
        }
    }

    public void PlayImpactOneShot(WobblySurface surface)
    {
        // Only the server starts impacts; clients hear them through ClientPlayImpact.
        if (networkObject is null || !networkObject.IsServer())
        {
            return;
        }

        PlayImpactOneShot_Internal(surface);
        // The surface enum is sent as one byte, so its values must fit in 0–255 for
        // ClientPlayImpact to cast it back.
        networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT, RPCRecievers.All, (byte)surface);
    }

    public void TurnEngineOff()
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        DestroyAudioEvent_TriggerCue(e_VehicleEngine);
        // Clearing the handle makes isValid false, allowing TurnEngineOn to create a new engine
        // later and SetCurrentSpeedMPH to skip.
        e_VehicleEngine.clearHandle();
    }

    public void SetCurrentSpeedMPH(float mph)
    {
        if (!e_VehicleEngine.isValid())
        {
            return;
        }

        e_VehicleEngine.setParameterByID(p_VehicleEngine_VehicleSpeed, mph);
    }
    #endregion

    #region [Private Methods]
    private void Cleanup()
    {
        // Stops the engine immediately rather than through the cue used by TurnEngineOff, because
        // the component is being disabled.
        DestroyAudioEvent_Stop(e_VehicleEngine, STOP_MODE.IMMEDIATE);
        e_VehicleEngine.clearHandle();
    }

    private void OnDisable()
    {
        Cleanup();
    }
    #endregion

    #region [RPCs]
    private void ClientPlayImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        WobblySurface surface = (WobblySurface)reader.ReadByte();

        PlayImpactOneShot_Internal(surface);
    }
    #endregion

    #region [Private]
    private void PlayImpactOneShot_Internal(WobblySurface surface)
    {
        if (string.IsNullOrEmpty(vehicleImpactEvent))
        {
            return;
        }

        PlayOneShot(vehicleImpactEvent, true, true, (x) =>
        {
            // The surface enum value becomes the FMOD "ImpactSurface" parameter as a float.
            x.setParameterByName("ImpactSurface", (float)surface);
        });
    }
    #endregion
}
