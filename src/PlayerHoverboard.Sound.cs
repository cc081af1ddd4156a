/*
 * Plays the hoverboard engine loop and impact one-shots, and keeps impacts in step across the
 * network. The movement code starts and stops the engine and updates its speed and hover
 * parameters. PlayImpactOneShot acts only on the server: it plays the impact locally and sends the
 * surface as a byte to all peers. Each receiver then plays the same one-shot in ClientPlayImpact,
 * with the surface passed as the "ImpactSurface" parameter.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using FMOD.Studio;

public class PlayerHoverboardSound : PlayerVehicleSound
{
    private byte RPC_CLIENT_PLAY_IMPACT;

    [SerializeField]
    [FMODUnity.EventRef]
    private string engineSound = "event:/Vehicles/Engine_Hoverboard";

    [SerializeField]
    [FMODUnity.EventRef]
    private string impactSound = "event:/Impacts/Impacts_Hoverboard";

    private EventInstance engineInstance;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_IMPACT = networkObject.RegisterRPC(ClientPlayImpact);
    }

    public void StartEngine()
    {
        // An empty event path disables the engine sound entirely, and a valid instance prevents a
        // second loop.
        if (engineInstance.isValid() || string.IsNullOrEmpty(engineSound))
        {
            return;
        }

        engineInstance = CreateAudioEvent(engineSound);
        engineInstance.start();
    }

    public void StopEngine()
    {
        if (!engineInstance.isValid())
        {
            return;
        }

        DestroyAudioEvent_TriggerCue(engineInstance);
        // Clearing the handle allows StartEngine to create a new instance later.
        engineInstance.clearHandle();
    }

    public void SetVelocityHover(float velocity, float hoverValue)
    {
        // Parameter updates arriving with no engine running, such as network updates while parked,
        // are dropped.
        if (!engineInstance.isValid())
        {
            return;
        }

        engineInstance.setParameterByName("VehicleSpeed", velocity);
        engineInstance.setParameterByName("VehicleHover", hoverValue);
    }

    public void PlayImpactOneShot(WobblySurface surface)
    {
        // Clients calling this do nothing, so only server-detected impacts are played and
        // broadcast.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        PlayImpactOneShot_Internal(surface);
        // The surface travels as a single byte and is cast back to WobblySurface on receipt.
        networkObject.SendRPCUnreliable(RPC_CLIENT_PLAY_IMPACT, RPCRecievers.All, (byte)surface);
    }

    private void PlayImpactOneShot_Internal(WobblySurface surface)
    {
        if (string.IsNullOrEmpty(impactSound))
        {
            return;
        }

        PlayOneShot(impactSound, true, true, (x) =>
        {
            // The surface's numeric value selects the impact variant inside the event.
            x.setParameterByName("ImpactSurface", (byte)surface);
        });
    }

    private void OnDisable()
    {
        CleanUp();
    }

    private void CleanUp()
    {
        // Stops without fade when the component is disabled and clears the handle so StartEngine
        // can run again.
        DestroyAudioEvent_Stop(engineInstance, STOP_MODE.IMMEDIATE);
        engineInstance.clearHandle();
    }

    private void ClientPlayImpact(HawkNetReader reader, HawkRPCInfo info)
    {
        WobblySurface surface = (WobblySurface)reader.ReadByte();
        PlayImpactOneShot_Internal(surface);
    }
}
