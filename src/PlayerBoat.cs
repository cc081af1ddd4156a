/*
 * Ties the boat's engine to whether it has a driver: a driver entering turns the engine on and
 * enables the vehicle, and the driver leaving turns both off. The server sends each change to
 * tracking clients as an RPC, and clients apply it through the same TurnEngineOn/TurnEngineOff
 * methods.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(PlayerBoatInput)), RequireComponent(typeof(PlayerBoatMovement)), RequireComponent(typeof(PlayerBoatSound)), DisallowMultipleComponent]
public class PlayerBoat : PlayerVehicleSea
{
    /// <summary>
    /// RPC id set in RegisterRPCs; the server needs it before it can send engine changes.
    /// </summary>
    private byte RPC_CLIENT_ENGINE_STATE;
    public System.Action<bool> onEngineStateChanged;

    protected PlayerBoatInput playerBoatInput;
    protected PlayerBoatMovement playerBoatMovement;
    protected PlayerBoatSound playerBoatSound;

    private bool bEngineOn;

    protected override void Awake()
    {
        base.Awake();

        playerBoatInput = GetComponent<PlayerBoatInput>();
        playerBoatMovement = GetComponent<PlayerBoatMovement>();
        playerBoatSound = GetComponent<PlayerBoatSound>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState); 
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        // A null current driver means the seat was vacated, so the engine stops.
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
        // Repeat calls do nothing while the engine is already on, so a client receiving the
        // server's RPC for a state it already holds changes nothing.
        if (bEngineOn || networkObject == null)
        {
            return;
        }

        bEngineOn = true;

        if (playerBoatSound)
        {
            playerBoatSound.TurnEngineOn();
        }

        if (networkObject.IsServer())
        {
            // Only the server broadcasts, so a client running this from ClientEngineState never
            // sends it back.
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.AllTrackingClients, true);
        }

        SetVehicleEnabled(true, true);

        // Listeners are told last, after sound, network and vehicle state are updated.
        onEngineStateChanged?.Invoke(bEngineOn);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn || networkObject == null)
        {
            return;
        }

        bEngineOn = false;
        if (playerBoatSound)
        {
            playerBoatSound.TurnEngineOff();
        }

        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.AllTrackingClients, false);
        }

        SetVehicleEnabled(false, true);

        onEngineStateChanged?.Invoke(bEngineOn);
    }

    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the single boolean sent by TurnEngineOn (true) or TurnEngineOff (false).
        if (reader.ReadBoolean())
        {
            TurnEngineOn();
        }
        else
        {
            TurnEngineOff();
        }
    }

    #region Interface
    public bool IsEngineOn()
    {
        return bEngineOn;
    }

    public PlayerBoatInput GetPlayerBoatInput()
    {
        return playerBoatInput;
    }

    public PlayerBoatMovement GetPlayerBoatMovement()
    {
        return playerBoatMovement;
    }

    public PlayerBoatSound GetPlayerBoatSound()
    {
        return playerBoatSound;
    }
    #endregion
}
