/*
 * Manages the hot air balloon's driver and engine state, with the server deciding both. A lever
 * calls SetBalloonDriver. On the server, this stores the driver, turns the engine on for a driver
 * or off for none, and sends the driver's network id to the other machines. Turning the engine on
 * or off fires the matching event, plays or stops the sound and enables or disables the vehicle.
 * On the server it also broadcasts the new state, so clients run the same method.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerHotAirBalloonMovement))]
[RequireComponent(typeof(PlayerHotAirBalloonSound))]
public class PlayerHotAirBalloon : PlayerVehicleAir
{
    public System.Action onEngineTurnedOn;
    public System.Action onEngineTurnedOff;

    private byte RPC_CLIENT_SET_DRIVER;
    private byte RPC_CLIENT_ENGINE_STATE;

    private PlayerHotAirBalloonMovement movement;
    private PlayerHotAirBalloonSound sound;

    private PlayerController driverController;

    private bool bEngineOn;

    protected override void Awake()
    {
        base.Awake();

        movement = GetComponent<PlayerHotAirBalloonMovement>();
        sound = GetComponent<PlayerHotAirBalloonSound>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_DRIVER = networkObject.RegisterRPC(ClientSetDriver);
        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
    }

    /// <summary>
    /// The early return makes repeated calls harmless, for example when a client receives a
    /// broadcast that matches its current flag.
    /// </summary>
    public void TurnEngineOn()
    {
        if (bEngineOn)
            return;

        bEngineOn = true;

        onEngineTurnedOn?.Invoke();

        if (sound)
        {
            sound.TurnEngineOn();
        }

        // Only the server broadcasts; clients apply the state through ClientEngineState without
        // sending it again.
        if(networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, ServerSendTo.All, true);
        }

        SetVehicleEnabled(true, true);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn)
            return;

        bEngineOn = false;

        onEngineTurnedOff?.Invoke();

        if (sound)
        {
            sound.TurnEngineOff();
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, ServerSendTo.All, false);
        }

        SetVehicleEnabled(false, true);
    }

    public PlayerHotAirBalloonMovement GetPlayerHotAirBalloonMovement() => movement;

    /// <summary>
    /// Calls on a non-server machine, or before the network object exists, do nothing.
    /// </summary>
    public void SetBalloonDriver(PlayerController playerController)
    {
        if (networkObject == null)
            return;

        if (networkObject.IsServer())
        {
            SetDriver_Internal(playerController);

            if (playerController)
            {
                TurnEngineOn();
            }
            else
            {
                TurnEngineOff();
            }

            // The leading flag tells the client whether a network id follows, matching the two
            // reads in ClientSetDriver.
            if (playerController != null)
                networkObject.SendRPC(RPC_CLIENT_SET_DRIVER, ServerSendTo.Others, true, playerController.networkObject.GetNetworkID());
            else
                networkObject.SendRPC(RPC_CLIENT_SET_DRIVER, ServerSendTo.Others, false);
        }
    }

    private void SetDriver_Internal(PlayerController playerController)
    {
        driverController = playerController;
    }

    public PlayerController GetHotAirDriverController() => driverController;

    private void ClientSetDriver(HawkNetReader reader, HawkRPCInfo info)
    {
        bool hasDriver = reader.ReadBoolean();

        PlayerController playerController = null;
        if(hasDriver)
        {
            uint networkID = reader.ReadUInt32();
            // Resolves the id to this machine's controller for the same player.
            playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
        }

        SetDriver_Internal(playerController);
    }

    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the change before sending it, so it ignores its own
        // broadcast.
        if (networkObject.IsServer())
            return;

        if (reader.ReadBoolean())
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }
}
