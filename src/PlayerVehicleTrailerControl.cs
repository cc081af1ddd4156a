/*
 * Base behaviour for a trailer vehicle. It listens to its connector part's connect and disconnect
 * events and, while connected, follows the head vehicle's enabled state, driver and wheel updates.
 * The server sends layer and driver to every peer, and each peer applies them in SetTrailerStat.
 * That step plays attach or detach sounds and moves input hints from the old local driver to the
 * new one. A local driver's detach button asks the server, which checks ownership before
 * disconnecting. Subclasses add their own hints through OnStartControling and OnStopControling.
 */
using HawkNetworking;
using UnityEngine;
using Rewired;

[DisallowMultipleComponent]
public abstract class PlayerVehicleTrailerControl : MonoBehaviour
{
    /// <summary>
    /// Input action name used both to add and to remove the detach hint.
    /// </summary>
    const string DetachTrailerID = "Vehicle_Special_2";

    /// <summary>
    /// Ids returned by RegisterRPC and used when sending.
    /// </summary>
    byte RPC_CLIENT_TRAILER_STAT_CHANGED;
    byte RPC_SERVER_REQUEST_TRAILER_DETACH;

    protected HawkNetworkObject networkObject;

    PlayerVehicle connectedParent;
    PlayerVehicle playerVehicle;
    /// <summary>
    /// -1 means not connected; any other value is the chain depth last received from the server.
    /// </summary>
    int connectedLayer = -1;

    PlayerVehicleTrailerConnectorPart connectorPart;

    [SerializeField]
    [FMODUnity.EventRef]
    string trailerAttachSound = "event:/Vehicles/Trailer_Attach";
    [SerializeField]
    [FMODUnity.EventRef]
    string trailerDetachSound = "event:/Vehicles/Trailer_Detach";

    PlayerController driverController;
    protected Rigidbody rigidbody;
    PlayerVehicleRoadMovement roadMovement;

    protected abstract void OnStartControling(PlayerController driverController);
    protected abstract void OnStopControling(PlayerController driverController);

    protected virtual void Awake()
    {
        playerVehicle = GetComponent<PlayerVehicle>();
        if (playerVehicle)
        {
            // RPC registration and network start come through the vehicle's callbacks. Until
            // NetworkStart runs, networkObject stays null, and ServerSetTrailerStat and subclasses
            // check for that.
            playerVehicle.registerRPCs.AddCallback(RegisterRPCs);
            playerVehicle.networkStart.AddCallback(NetworkStart);

            playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
        }

        roadMovement = GetComponent<PlayerVehicleRoadMovement>();
        rigidbody = GetComponent<Rigidbody>();

        // Only the first connector part found among the children is wired up, and
        // DisconnectTrailer goes through that same part.
        connectorPart = GetComponentInChildren<PlayerVehicleTrailerConnectorPart>();
        if (connectorPart)
        {
            connectorPart.onConnected += TrailerConnected;
            connectorPart.onDisconnected += TrailerDisconnected;
        }
    }

    protected virtual void RegisterRPCs( HawkNetworkObject networkObject )
    {
        RPC_CLIENT_TRAILER_STAT_CHANGED = networkObject.RegisterRPC(ClientTrailerStatChanged);
        RPC_SERVER_REQUEST_TRAILER_DETACH = networkObject.RegisterRPC(ClientRequestTrailerDetach);
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected virtual void OnDestroy()
    {
        // The local driver's hints are removed first. Clearing the parent then unhooks every
        // handler added on the head vehicle.
        if (driverController && driverController.IsLocal())
        {
            StopControling(driverController);
        }

        SetConnectedParent(null);
    }

    protected virtual void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        // Disabling the component also stops Unity calling subclass Update and FixedUpdate.
        // Continuous collision is used only while the vehicle is enabled.
        enabled = bVehicleEnabled;

        if(rigidbody)
        {
            if (bVehicleEnabled)
            {
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            }
            else
            {
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
        }
    }

    void TrailerConnected(PlayerVehicle connectedParent, PlayerVehicleTrailerConnector connectedTrailer, int connectedLayer)
    {
        // Sent before the parent is set, so every peer, the server included, learns the new layer
        // and driver first through ClientTrailerStatChanged.
        ServerSetTrailerStat(connectedLayer, connectedParent ? connectedParent.GetDriverPlayerController() : null);
        
        // Setting the parent also calls OnPlayerDriverChanged, which sends another stat carrying
        // the layer stored so far.
        SetConnectedParent(connectedParent);
    }

    void TrailerDisconnected(PlayerVehicle connectedParent, PlayerVehicleTrailerConnector connectedTrailer, int connectedLayer)
    {
        // For layer -1, SetTrailerStat drops the driver on every peer, whatever driver is passed
        // here.
        ServerSetTrailerStat(-1, driverController);

        SetConnectedParent(null);
    }

    protected virtual void OnTrailerConnected()
    {
        if (!string.IsNullOrEmpty(trailerAttachSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(trailerAttachSound, transform.position);
        }
    }

    protected virtual void OnTrailerDisconnected()
    {
        if (!string.IsNullOrEmpty(trailerDetachSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(trailerDetachSound, transform.position);
        }
    }

    /// <summary>
    /// Hook for subclasses, registered on the head vehicle's onDisable while connected; it does
    /// nothing here.
    /// </summary>
    protected virtual void OnConnectedParentDisabled( PlayerVehicle playerVehicle )
    {

    }

    void SetConnectedParent( PlayerVehicle connectedParent )
    {
        // Everything is unhooked from the previous parent before the new one is hooked, so calling
        // this again never double-subscribes. The removal and addition blocks must stay in step.
        if (this.connectedParent)
        {
            this.connectedParent.onVehicleEnabledChanged -= SetVehicleEnabled;
            this.connectedParent.onPlayerDriverChanged -= OnPlayerDriverChanged;
            this.connectedParent.onDisable.RemoveCallback(OnConnectedParentDisabled);

            if(roadMovement)
            {
                // Wheel updates are forwarded only when both this trailer and the head are road
                // vehicles with road movement. The local roadMovement is the head's, while
                // this.roadMovement is the trailer's own.
                PlayerVehicleRoad playerVehicleRoad = this.connectedParent as PlayerVehicleRoad;
                if(playerVehicleRoad)
                {
                    PlayerVehicleRoadMovement roadMovement = playerVehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
                    if(roadMovement)
                    {
                        roadMovement.onUpdateWheels -= this.roadMovement.UpdateWheels;
                    }
                }
            }
        }

        this.connectedParent = connectedParent;

        if (connectedParent)
        {
            this.connectedParent.onVehicleEnabledChanged += SetVehicleEnabled;
            this.connectedParent.onPlayerDriverChanged += OnPlayerDriverChanged;
            this.connectedParent.onDisable.AddCallback(OnConnectedParentDisabled);

            if(roadMovement)
            {
                PlayerVehicleRoad playerVehicleRoad = this.connectedParent as PlayerVehicleRoad;
                if (playerVehicleRoad)
                {
                    PlayerVehicleRoadMovement roadMovement = playerVehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
                    if (roadMovement)
                    {
                        roadMovement.onUpdateWheels += this.roadMovement.UpdateWheels;
                    }
                }
            }
            
            // Copies the head's current state right away instead of waiting for the next change
            // event.
            SetVehicleEnabled(connectedParent.IsVehicleEnabled());
            OnPlayerDriverChanged(null, null, connectedParent.GetDriverPlayerController());
        }
        else
        {
            // With no parent, a null-driver stat is sent and this trailer is disabled.
            OnPlayerDriverChanged(null, null, null);
            SetVehicleEnabled(false);
        }
    }

    public void DisconnectTrailer()
    {
        if (connectorPart)
        {
            connectorPart.Disconnect();
        }
    }

    void StartControling(PlayerController driverController)
    {
        OnStartControling(driverController);

        PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            // The detach hint gets the negated layer as its numeric argument: layer 1 passes -1
            // and layer 2 passes -2.
            inputHint.AddHint(this, DetachTrailerID, "Detach Trailer", OnDetachTrailer_ButtonUpdate, -GetConnectedLayer(), false);
        }
    }

    void StopControling(PlayerController driverController)
    {
        OnStopControling(driverController);

        PlayerControllerInputHint inputHint = driverController.GetPlayerControllerInputHint();
        if (inputHint)
        {
            inputHint.RemoveHint(this, DetachTrailerID);
        }
    }

    void OnDetachTrailer_ButtonUpdate(InputHintData hintData, Player player)
    {
        if (player.GetButtonDown(hintData.actionName))
        {
            // Clients never disconnect directly; the server checks the request in
            // ClientRequestTrailerDetach.
            networkObject.SendRPC(RPC_SERVER_REQUEST_TRAILER_DETACH, RPCRecievers.Server);
        }
    }

    void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        ServerSetTrailerStat(connectedLayer, currentDriver);
    }

    void ServerSetTrailerStat(int connectedLayer, PlayerController driverController)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            if (driverController)
            {
                // Payload order is timestep, layer as sbyte (so it must fit in -128..127), a
                // has-driver flag and, only when that flag is true, the driver's network id.
                // ClientTrailerStatChanged reads in this same order.
                networkObject.SendRPC(RPC_CLIENT_TRAILER_STAT_CHANGED, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), (sbyte)connectedLayer, true, driverController.networkObject.GetNetworkID());
            }
            else
            {
                networkObject.SendRPC(RPC_CLIENT_TRAILER_STAT_CHANGED, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), (sbyte)connectedLayer, false);
            }
        }
    }

    void ClientRequestTrailerDetach(HawkNetReader reader, HawkRPCInfo info)
    {
        // Only the peer owning the current driver's network object may detach; requests from
        // anyone else are ignored.
        if(driverController && driverController.networkObject.GetOwner() == info.sender)
        {
            DisconnectTrailer();
        }
    }

    /// <summary>
    /// Newest timestep applied so far, starting at 0.
    /// </summary>
    ulong trailerStatChangedTimestep;
    void ClientTrailerStatChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestep = reader.ReadUInt64();

        // Stale and duplicate messages are dropped with the rest of their payload unread. For
        // example, after one at 105, a message at 100 or a second one at 105 is ignored.
        if (trailerStatChangedTimestep >= timestep)
        {
            return;
        }

        trailerStatChangedTimestep = timestep;

        int layer = reader.ReadSByte();

        if (reader.ReadBoolean())
        {
            uint networkID = reader.ReadUInt32();
            PlayerController currentDriver = GameInstance.Instance.GetPlayerControllerByNetworkID(networkID);

            SetTrailerStat(layer, currentDriver);
        }
        else
        {
            SetTrailerStat(layer, null);
        }
    }

    void SetVehicleEnabled(bool bEnabled)
    {
        if (playerVehicle)
        {
            playerVehicle.SetVehicleEnabled(bEnabled, true);
        }
    }

    void SetTrailerStat( int connectedLayer, PlayerController currentDriver )
    {
        this.connectedLayer = connectedLayer;
        // Sounds follow the received layer on every message. A driver change while connected
        // therefore plays the attach sound again.
        if (connectedLayer != -1)
        {
            OnTrailerConnected();
        }
        else
        {
            currentDriver = null;

            OnTrailerDisconnected();
        }

        // The old local driver's hints are removed before driverController is replaced, then added
        // for the new one. Drivers that are not local get no hints on this peer.
        if (driverController && driverController.IsLocal())
        {
            StopControling(driverController);
        }

        driverController = currentDriver;

        PlayerVehicleRoadMovement vehicleRoadMovement = playerVehicle.GetComponent<PlayerVehicleRoadMovement>();
        if (vehicleRoadMovement)
        {
            vehicleRoadMovement.SetOverrideSmoothWheels(driverController);
        }

        if (driverController && driverController.IsLocal())
        {
            StartControling(driverController);
        }
    }

    /// <summary>
    /// Stopping then starting for the same driver rebuilds its hints. This lets a subclass change
    /// hint text, as the seeder does after a toggle.
    /// </summary>
    protected void RefreshControling()
    {
        if (driverController && driverController.IsLocal())
        {
            StopControling(driverController);
        }

        if (driverController && driverController.IsLocal())
        {
            StartControling(driverController);
        }
    }

    /// <summary>
    /// Connection is judged from the synced layer, not from the connector part.
    /// </summary>
    public bool IsConnected() { return connectedLayer != -1; }
    public int GetConnectedLayer() { return connectedLayer; }

    public PlayerVehicle GetParentVehicle() { return connectedParent; }
    public PlayerController GetConnectedDriver() { return driverController; }
}
