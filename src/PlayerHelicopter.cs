/*
 * Ties the helicopter's input, movement and sound components together and keeps a single engine
 * on/off flag. A driver entering turns the engine on and a driver leaving turns it off. Each real
 * change fires the matching event, which the movement component listens to, and then enables or
 * disables the vehicle. On the server the change is also sent as an RPC whose handler only starts
 * or stops the engine sound, so the sound follows the server's state.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerHelicopterInput))]
[RequireComponent(typeof(PlayerHelicopterMovement))]
[RequireComponent(typeof(PlayerHelicopterSound))]
public class PlayerHelicopter : PlayerVehicleAir
{
    /// <summary>
    /// RPC id assigned in RegisterRPCs; the sends in TurnEngineOn and TurnEngineOff use it, so
    /// registration must happen before either is called on the server.
    /// </summary>
    private byte RPC_CLIENT_ENGINE_STATE;

    public System.Action onEngineTurnedOn;
    public System.Action onEngineTurnedOff;

    private PlayerHelicopterInput helicopterInput;
    private PlayerHelicopterMovement helicopterMovement;
    private PlayerHelicopterSound helicopterSound;

    private bool bEngineOn;

    protected override void Awake()
    {
        base.Awake();

        helicopterInput = GetComponent<PlayerHelicopterInput>();
        helicopterMovement = GetComponent<PlayerHelicopterMovement>();
        helicopterSound = GetComponent<PlayerHelicopterSound>();

        actionInteract = GetComponent<ActionEnterExitInteract>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
    }

    /// <summary>
    /// The early return means repeated driver changes fire the event and send the RPC only once per
    /// actual state change.
    /// </summary>
    public void TurnEngineOn()
    {
        if (bEngineOn)
            return;

        bEngineOn = true;

        onEngineTurnedOn?.Invoke();

        if (IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, ServerSendTo.LocalPlayers, true);
        }

        SetVehicleEnabled(true, true);
    }

    public void TurnEngineOff()
    {
        if (!bEngineOn)
            return;

        bEngineOn = false;

        onEngineTurnedOff?.Invoke();

        if (IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, ServerSendTo.LocalPlayers, false);
        }

        SetVehicleEnabled(false, true);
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

    /// <summary>
    /// Ends the engine sound at once through Cleanup, independent of the engine flag.
    /// </summary>
    protected override void OnVehicleDestroyed()
    {
        base.OnVehicleDestroyed();

        if (helicopterSound)
        {
            helicopterSound.Cleanup();
        }
    }

    /// <summary>
    /// Reads the boolean written by TurnEngineOn (true) or TurnEngineOff (false) and forwards it to
    /// the sound component only; bEngineOn is not touched here.
    /// </summary>
    private void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        if(reader.ReadBoolean())
        {
            helicopterSound?.TurnEngineOn();
        }
        else
        {
            helicopterSound?.TurnEngineOff();
        }
    }

    public PlayerHelicopterMovement GetPlayerHelicopterMovement() => helicopterMovement;

    public PlayerHelicopterInput GetPlayerHelicopterInput() => helicopterInput;

    public PlayerHelicopterSound GetPlayerHelicopterSound() => helicopterSound;

    public PlayerController GetDriverController() => actionInteract.GetDriverController();

    public bool IsEngineOn() => bEngineOn;
}
