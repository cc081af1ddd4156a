/*
 * Ties a plane's engine to its driver: seating a driver turns the engine on and leaving turns it
 * off, and each change starts or stops the engine sound and enables or disables the vehicle. The
 * server makes the change and relays it by RPC, and clients replay it through the same methods.
 * Sibling input, effects, movement and sound components are cached at network start for other code
 * to fetch.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerPlaneInput))]
[RequireComponent(typeof(Platform))]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(WorldDynamicObject))]
public class PlayerPlane : PlayerVehicleAir
{
    byte RPC_CLIENT_ENGINE_STATE;

    PlayerPlaneMovement playerPlaneMovement;
    PlayerPlaneInput playerPlaneInput;
    PlayerPlaneEffects playerPlaneEffects;
    PlayerPlaneSound playerPlaneSound;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        this.playerPlaneMovement = GetComponent<PlayerPlaneMovement>();
        this.playerPlaneInput = GetComponent<PlayerPlaneInput>();
        this.playerPlaneEffects = GetComponent<PlayerPlaneEffects>();
        this.playerPlaneSound = GetComponent<PlayerPlaneSound>();
    }

    protected override void Reset()
    {
        base.Reset();

        // An editor reset adds any missing companion components, so a fresh plane has its sound,
        // movement, effects and transform sync.
        if (!GetComponent<PlayerPlaneSound>())
            gameObject.AddComponent<PlayerPlaneSound>();

        if (!GetComponent<PlayerPlaneMovement>())
            gameObject.AddComponent<PlayerPlaneMovement>();

        if (!GetComponent<PlayerPlaneEffects>())
            gameObject.AddComponent<PlayerPlaneEffects>();

        if (!GetComponent<HawkTransformSync>())
            gameObject.AddComponent<HawkTransformSync>();
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);


        if (currentDriver)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    public void TurnEngineOn()
    {
        // Before network start there is no network object, so neither the sound nor the vehicle
        // state changes.
        if (networkObject == null)
            return;

        if (playerPlaneSound)
        {
            playerPlaneSound.TurnEngineOn();
        }

        if (networkObject.IsServer())
        {
            // Only the server broadcasts; a client reaching this point through ClientEngineState
            // skips it, so the state is not echoed back.
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.Server | RPCRecievers.OthersInScope, true);
        }

        SetVehicleEnabled(true, true);
    }

    public void TurnEngineOff()
    {
        if (networkObject == null)
            return;

        if (playerPlaneSound)
        {
            playerPlaneSound.TurnEngineOff();
        }

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.Server | RPCRecievers.OthersInScope, false);
        }

        SetVehicleEnabled(false, true);
    }

    protected override void OnVehicleDestroyed()
    {
        base.OnVehicleDestroyed();

        
    }

    /// <summary>
    /// Applies the server's broadcast on clients. The server is among the receivers, and the check
    /// below keeps it from applying and resending its own change.
    /// </summary>
    void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        // Client -> Server was already handled
        if (networkObject.IsServer())
            return;

        bool bWantEngineOn = reader.ReadBoolean();

        if (bWantEngineOn)
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    public PlayerPlaneEffects GetPlayerPlaneEffects()
    {
        return playerPlaneEffects;
    }

    public PlayerPlaneInput GetPlayerPlaneInput()
    {
        return playerPlaneInput;
    }

    public PlayerPlaneSound GetPlayerPlaneSound()
    {
        return playerPlaneSound;
    }
}
