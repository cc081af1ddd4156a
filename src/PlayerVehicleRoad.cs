using UnityEngine;
using HawkNetworking;

/// <summary>
/// Vehicle specialized for the road.
/// </summary>
[DisallowMultipleComponent]
public class PlayerVehicleRoad : PlayerVehicleLand
{
    [Header("Settings")]
    [SerializeField]
    bool bHornToggle = false; /** Should the horn act as a toggle or press-down activated? */
    [Tooltip("Use to tell the AI system when you are getting close to a node")]
    [SerializeField]
    Transform overridePivot; /** Optional pivot to use for when to update the node distance */

    /** States */
    protected bool bHornOn;
    protected bool bHornReleased;
    protected bool bEngineOn;
    protected Transform pivotTransform;

    /** RPCs */
    byte RPC_CLIENT_ENGINE_STATE;
    byte RPC_CLIENT_HORN_STATE;

    /** Network Timesteps */
    ulong hornStateTimestep;

    //
    // Unity Methods
    //

    protected override void Start()
    {
        base.Start();

        // Falls back to the vehicle's own transform so GetPivotTransform returns a value once
        // Start has run.
        if (overridePivot)
        {
            pivotTransform = overridePivot;
        }
        else
        {
            pivotTransform = transform;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Stops engine audio and informs clients when the object is disabled with the engine
        // running.
        TurnOffEngine();
    }

    protected override void Reset()
    {
        base.Reset();

        // Add the road specific components
        if (!GetComponent<PlayerVehicleRoadLight>())
        {
            gameObject.AddComponent<PlayerVehicleRoadLight>();
        }
        if (!GetComponent<PlayerVehicleRoadInput>())
        {
            gameObject.AddComponent<PlayerVehicleRoadInput>();
        }
        if (!GetComponent<PlayerVehicleRoadMovement>())
        {
            gameObject.AddComponent<PlayerVehicleRoadMovement>();
        }
        if (!GetComponent<PlayerVehicleRoadSound>())
        {
            gameObject.AddComponent<PlayerVehicleRoadSound>();
        }
        if (!GetComponent<PlayerVehicleSensors>())
        {
            gameObject.AddComponent<PlayerVehicleSensors>();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ENGINE_STATE = networkObject.RegisterRPC(ClientEngineState);
        RPC_CLIENT_HORN_STATE = networkObject.RegisterRPC(ClientHornState);
    }

    protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);

        // Turn the engine on when a driver enters, off when the driver exits
        if (IsServer())
        {
            if (currentDriver)
            {
                TurnOnEngine();
            }
            else
            {
                TurnOffEngine();
            }
        }
    }

    //
    // General Methods
    //

    public override void SetVehicleEnabled(bool bEnabled, bool bServerReplicate = true)
    {
        base.SetVehicleEnabled(bEnabled, bServerReplicate);

        // If we are turning off the vehicle, verify the engine is off
        if (!bEnabled)
        {
            TurnOffEngine();
        }
    }

    /// <summary>
    /// Toggles the vehicle's horn
    /// </summary>
    public void Horn(bool bHornOn, bool bForce = false)
    {
        if (networkObject == null)
        {
            return;
        }
        if (!networkObject.IsServer())
        {
            return;
        }
        // Compared against the final state below so an RPC goes out only when the horn actually
        // changes.
        bool bLastState = this.bHornOn; /** record last state */
        if (!bForce)
        {
            if (bHornToggle)
            {
                // If we have released the mouse, allow the horn to be toggled
                if (!bHornOn)
                {
                    bHornReleased = true;
                }
                // In toggle mode a press flips the horn only once; the input must report a release
                // (false) before the next press counts, so a held button does not flip it every
                // call.
                if (!bHornReleased || !bHornOn)
                {
                    return;
                }

                bHornReleased = false;
                this.bHornOn = !this.bHornOn;
            }
            else
            {
                this.bHornOn = bHornOn;
            }
        }
        else
        {
            this.bHornOn = bHornOn;
        }

        // If our states are not equal, change state on clients
        if (this.bHornOn != bLastState)
        {
            // The server timestep travels with the state so clients can drop horn updates that
            // arrive out of order.
            networkObject.SendRPC(RPC_CLIENT_HORN_STATE, true, RPCRecievers.AllClients, HawkNetworkManager.DefaultInstance.GetTimestep(), this.bHornOn);
        }
    }

    /// <summary>
    /// Turns the vehicle's engine on
    /// </summary>
    public void TurnOnEngine(bool bBypassEngineIgnition = false)
    {
        // Guard makes repeat calls harmless; the call to SetVehicleEnabled at the end re-enters
        // here only through TurnOffEngine, which this flag stops.
        if (bEngineOn)
        {
            return;
        }

        bEngineOn = true;

        // Play the engine on audio
        PlayerVehicleRoadSound vehicleSound = GetComponent<PlayerVehicleRoadSound>();
        if (vehicleSound)
        {
            vehicleSound.TurnEngineOn(bBypassEngineIgnition);
        }

        onEngineStateChanged?.Invoke(ref bEngineOn);
        onEngineOn?.Invoke();

        // Replicate the engine state last
        if (IsServer())
        {
            if (networkObject != null)
            {
                // Buffered so clients joining later still receive the current engine state.
                networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.AllClientsBuffered, true, bBypassEngineIgnition);
            }
        }

        // Enable the vehicle
        SetVehicleEnabled(true, true);
    }

    /// <summary>
    /// Turns the vehicle's engine off
    /// </summary>
    void TurnOffEngine()
    {
        // Returns early when already off, which also ends the loop SetVehicleEnabled(false) ->
        // TurnOffEngine -> SetVehicleEnabled.
        if (!bEngineOn)
        {
            return;
        }

        bEngineOn = false;

        // Automatically turn the horn off so we don't play the honk honk loop sound if the player logs off.
        Horn(false, true);

        // Play the engine off audio
        PlayerVehicleRoadSound vehicleSound = GetComponent<PlayerVehicleRoadSound>();
        if (vehicleSound)
        {
            vehicleSound.TurnEngineOff();
            vehicleSound.SetReverseBeeping(false);
            vehicleSound.SetSkidding(false, global::WobblySurface.General);
        }

        onEngineStateChanged?.Invoke(ref bEngineOn);
        onEngineOff?.Invoke();

        // Replicate the engine state last
        if (IsServer())
        {
            if (networkObject != null)
            {
                networkObject.SendRPC(RPC_CLIENT_ENGINE_STATE, true, RPCRecievers.AllClientsBuffered, false, false);
            }
        }

        // Disable the vehicle
        SetVehicleEnabled(false, true);
    }

    //
    // Networking Methods
    //

    /// <summary>
    /// Replicates the engine state from the server.
    /// </summary>
    void ClientEngineState(HawkNetReader reader, HawkRPCInfo info)
    {
        bool bEngineState = reader.ReadBoolean();
        bool bBypassEngineIgnition = reader.ReadBoolean();
        if (bEngineState)
        {
            // Clients take the same path as the server; IsServer() inside keeps them from sending
            // the RPC again.
            TurnOnEngine(bBypassEngineIgnition);
        }
        else
        {
            TurnOffEngine();
        }
    }

    /// <summary>
    /// Replicates the horn state from the server
    /// </summary>
    void ClientHornState(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();

        // Prevent older packets from playing
        if (hornStateTimestep > timestep)
        {
            return;
        }
        hornStateTimestep = timestep;
        // Read only after the timestep check; a rejected packet leaves the boolean unread.
        bool horn = reader.ReadBoolean();

        onHornStateChanged?.Invoke(ref horn);

        // Play the horn sound
        PlayerVehicleRoadSound vehicleSound = GetComponent<PlayerVehicleRoadSound>();
        if (vehicleSound)
        {
            vehicleSound.Horn(horn);
        }
    }

    //
    // Getters & Setters
    //

    public Transform GetPivotTransform()
    {
        return pivotTransform;
    }

    public bool IsEngineOn()
    {
        return bEngineOn;
    }

    /** Events */
    public HawkAction<bool> onEngineStateChanged = new HawkAction<bool>();
    public HawkAction onEngineOn = new HawkAction();
    public HawkAction onEngineOff = new HawkAction();
    public HawkAction<bool> onHornStateChanged = new HawkAction<bool>();
}
