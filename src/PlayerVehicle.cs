using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A base class used to describe a player vehicle on the network. A player vehicle can be driven via player interactions
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(Platform))]
[RequireComponent(typeof(GUIDComponent))]
public abstract class PlayerVehicle : HawkNetworkBehaviour, IDestoryGameObject, IVehicle
{
    public delegate void OnVehicleEnabledDelegate(bool bVehicleEnabled);
    public delegate void OnVehicleIndestructableDelegate(PlayerVehicle playerVehicle, bool bIsIndestructable);

    // On vehicle entered callback function that triggers when a player enters this vehicle
    public HawkAction<PlayerController> onPlayerEntered = new HawkAction<PlayerController>();

    // On vehicle exit callback function that triggers when a player exits this vehicle
    public HawkAction<PlayerController> onPlayerExited = new HawkAction<PlayerController>();

    // On vehicle driver callback function that triggers when the driver of this vehicle changes.
    public ActionEnterExitInteract.ActionEnterExitDriverChanged onPlayerDriverChanged;

    // On vehicle enabled callback function that triggers when this vehicle is enabled
    public OnVehicleEnabledDelegate onVehicleEnabledChanged;

    // On vehicle enabled callback function that triggers when this vehicle is disabled
    public HawkAction<PlayerVehicle> onEnable = new HawkAction<PlayerVehicle>();
    public HawkAction<PlayerVehicle> onDisable = new HawkAction<PlayerVehicle>();

    // On vehicle destroyed callback function that is triggered when this vehicle is destroyed
    public System.Action< PlayerVehicle > onVehicleDestroyed;

    // On optimization of the vehicle
    public System.Action< bool > onOptimizationChanged;

    // On vehicle indestructable callback function that is triggered when the vehicle's indesctructability is updated
    public OnVehicleIndestructableDelegate onIndestructableChanged;

    /// <summary>
    /// The bDebugOptimizationRadius shows a debug gizmo radius
    /// </summary>
    [SerializeField] private bool bDebugOptimizationRadius = false;

    [SerializeField]
    private float optimizationRadius = 5;

    /// <summary>
    /// The interactable component for this vehicle
    /// </summary>
    [SerializeField] protected ActionEnterExitInteract actionInteract = null;

    /// <summary>
    /// The world dynamic object component for this object
    /// </summary>
    protected WorldDynamicObject worldDynamicObject = null;

    /// <summary>
    /// The unique identifer component for this vehicle
    /// </summary>
    protected GUIDComponent guidComponent = null;

    /// <summary>
    /// The vehicle customizer for this vehicle
    /// </summary>
    protected PlayerVehicleCustomizeBase vehicleCustomize = null;

    /// <summary>
    /// The PlayerVehicleMovement component for this vehicle
    /// </summary>
    protected PlayerVehicleMovement playerVehicleMovementBase = null;

    /// <summary>
    /// Whether this vehicle is used as a vehicle personally by the player
    /// </summary>
    protected bool bIsAPersonalVehicle = false;

    /// <summary>
    /// Whether this vehicle is destructable
    /// </summary>
    protected bool bIndestructable = false;

    /// <summary>
    /// Whether this vehicle has had OnDestroyed called
    /// </summary>
    protected bool bHasUnityDestroyed = false;

    // The reasons why they cannot optimized the vehicle
    private List<object> isNotAllowedOptimizationHandles = new List<object>();

    // The handles for indestructable vehicle
    private List<object> indestructableHandles = new List<object>();

    // Whether this vehicle has been optimised
    private bool bIsOptimized = false;

    // Whether the bIsOptimized value has been set for the first time
    private bool bOptimizedFirstSet = false;

    // The one for the previous VehicleEnabled packet that we recived from the host
    private ulong previousVehicleEnabledTimestep = 0;

    // The timestep for the most recently recived packet from the host for active state
    private ulong timestepActive = 0;

    // Cached list for script iterations
    private static List<IPlayerVehicleEnableChanged> StaticEnableCache = new List<IPlayerVehicleEnableChanged>();

    /// <summary>
    /// RPC ids are assigned in RegisterRPCs; until then they are 0, so a send before registration
    /// uses id 0.
    /// </summary>
    private byte RPC_CLIENT_SET_VEHICLE_ENABLED = 0;
    private byte RPC_CLIENT_SET_IS_A_PERSONAL_VEHICLE = 0;
    private byte RPC_CLIENT_SET_GAMEOBJECT_ACTIVE = 0;
    private byte RPC_CLIENT_VEHICLE_DESTROY = 0;

    protected override void Awake ()
    {
        base.Awake();

        // If no action component is found
        if (!actionInteract)
        {
            // Use our base type component
            actionInteract = GetComponentInChildren<ActionEnterExitInteract>();
        }

        // Get the properties for this vehicle
        worldDynamicObject = GetComponent<WorldDynamicObject>();

        // Get the player vehicle movement base
        playerVehicleMovementBase = GetComponent<PlayerVehicleMovement>();

        if (this.actionInteract != null)
        {
            // Register to the on player entered callback function
            this.actionInteract.onPlayerEntered += this.OnPlayerEntered;

            // Register to the oon player exited callback function
            this.actionInteract.onPlayerExited += this.OnPlayerExited;

            this.actionInteract.onDriverChanged += this.OnPlayerDriverChanged;
        }

        // Attach a new listener for when the vehicle gets replaced
        worldDynamicObject.onReplacement += OnReplacement;

        // Force it to turn off
        SetIsOptimized(true);
    }

    protected virtual void Reset ()
    {
        // If there is no transform sync loaded
        if (!GetComponent<HawkTransformSync>())
        {
            // Add one in, so this object is synced with the network
            gameObject.AddComponent<HawkTransformSync>();
        }

        // If there is no interaction component loaded
        if (!GetComponent<ActionEnterExitInteract>())
        {
            // Add one in, so the player can drive this object
            gameObject.AddComponent<ActionEnterExitInteract>();
        }
    }

    protected override void OnValidate()
    {
        base.OnValidate();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Turn off this vehicle
        SetVehicleEnabled(false, false);

        // If there is a vehicle manager in play
        if (VehicleManager.Instance)
        {
            // Assign this vehicle to the vehicle manager
            VehicleManager.GetRawInstance().Assign(this);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Register all the lovely rpcs
        RPC_CLIENT_SET_IS_A_PERSONAL_VEHICLE = networkObject.RegisterRPC(ClientSetIsAPersonalVehicle);
        // Registration order must match on every peer, since the returned byte ids index the RPCs
        // on the receiving side.
        RPC_CLIENT_SET_VEHICLE_ENABLED = networkObject.RegisterRPC(ClientSetVehicleEnabled);
        RPC_CLIENT_SET_GAMEOBJECT_ACTIVE = networkObject.RegisterRPC(ClientSetGameObjectActive);
        RPC_CLIENT_VEHICLE_DESTROY = networkObject.RegisterRPC(ClientVehicleDestroy);
    }

    protected virtual void Update()
    {
    }

    protected virtual void FixedUpdate()
    {
    }

    protected virtual void OnDisable()
    {
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Flag that Unity is destroyed the vehicle
        bHasUnityDestroyed = true;

        // If there is a vehicle manager in play
        if (VehicleManager.InstanceExists)
        {
            // Unassgin this vehicle from the vehicle manager
            VehicleManager.Instance.Unassign(this);
        }
    }

    /// <summary>
    /// Request the destroy of this gameObject in the networked object
    /// </summary>
    public void DestroyGameObject()
    {
        // If there is no network object or this is not the server
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // If this vehicle is indestructable
        if (IsIndestructable())
        {
            return;
        }

        // Tell the clients to destroy this object
        networkObject.SendRPC(RPC_CLIENT_VEHICLE_DESTROY, RPCRecievers.All);

        // Destroy this vehicle
        networkObject.Destroy(0.5f);

        // If there is a world dynamic object and is spawned at runtime
        if (worldDynamicObject && !worldDynamicObject.IsOrignalObject())
        {
            // Evacuate all the users
            EvacuateAll();
        }
    }

    public void EvacuateAll ()
    {
        // Evacuate all the actions
        foreach (ActionEnterExitInteract actionInteract in GetComponentsInChildren<ActionEnterExitInteract>())
        {
            // If there is a actionInteract
            if (actionInteract)
            {
                // Then evacuate the player from the interact object
                actionInteract.EvacuateAll(true);
            }
        }
    }

    /// <summary>
    /// Duplicates are added, and Remove drops one occurrence, so each Add needs its own matching
    /// Remove.
    /// </summary>
    public void AddNotAllowedOptimizationHandle(object handle)
    {
        // Cache the handle
        isNotAllowedOptimizationHandles.Add(handle);

        // If this is the first one in
        if (isNotAllowedOptimizationHandles.Count == 1)
        {
            // Turn off the vehicle
            SetIsOptimized(false);
        }
    }

    /// <summary>
    /// Removing the last handle does not re-optimize; that waits for a later SetIsOptimized(true).
    /// </summary>
    public void RemoveNotAllowedOptimizationHandle(object handle)
    {
        // Remove the reason
        isNotAllowedOptimizationHandles.Remove(handle);
    }
    #region Events

    /// <summary>
    /// Called when the player enters the vehicle
    /// </summary>
    /// <param name="PlayerController">The player that entered this vehicle</param>
    protected virtual void OnPlayerEntered(PlayerController playerController)
    {
        // If there is an on player entered callback function
        onPlayerEntered?.Invoke(ref playerController);
    }

    /// <summary>
    /// Called when the player exits the vehicle
    /// </summary>
    /// <param name="PlayerController">The player that exited this vehicle</param>
    protected virtual void OnPlayerExited(PlayerController playerController)
    {
        // If there is an on player exit callback function
        onPlayerExited?.Invoke(ref playerController);
    }

    /// <summary>
    /// Called when the current driver of the vehicle is changed.
    /// </summary>
    /// <param name="actionInteract">The action enter exit interact object</param>
    /// <param name="previousDriver">The previous driver of this vehicle</param>
    /// <param name="currentDriver">The current driver of this vehicle</param>
    protected virtual void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // If there is an on player driver callback function
        onPlayerDriverChanged?.Invoke(actionInteract, previousDriver, currentDriver);
    }

    /// <summary>
    /// Called when the action for destorying a vehicle is called
    /// </summary>
    protected virtual void OnVehicleDestroyed()
    {
        // Call the on destroyed components
        foreach (IOnVehicleDestroy onVehicleDestroy in GetComponentsInChildren<IOnVehicleDestroy>())
        {
            // Kaboom
            onVehicleDestroy.OnVehicleDestroyed(this);
        }

        // If there is a call back to destory
        onVehicleDestroyed?.Invoke(this);

        // Hide this object
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Called when this object is being replaced
    /// </summary>
    /// <param name="replacingObjectNetworkObject">The network object that is hosting this object</param>
    protected virtual void OnReplacement(HawkNetworkObject replacingObjectNetworkObject)
    {
    }

    #endregion

    /// <summary>
    /// Sets the Vehicle enabled to update everything 
    /// </summary>
    /// <param name="bEnabled">The boolean value that says whether we should enable or disable this object</param>
    /// <param name="bServerReplicate">True if we should replicate this value</param>
    public virtual void SetVehicleEnabled(bool bEnabled, bool bServerReplicate = true)
    {
        // If we are already enabled/disabled
        if (this.enabled == bEnabled)
        {
            // Skip exiting
            return;
        }

        // Update the this script enabled value
        enabled = bEnabled;

        // If we should replicate this info to the clients
        if (bServerReplicate && networkObject != null && networkObject.IsServer())
        {
            // The host timestep is sent before the flag so clients can drop packets that arrive
            // out of order; the reader must read UInt64 then Boolean in this order.
            networkObject.SendRPC(RPC_CLIENT_SET_VEHICLE_ENABLED, true, RPCRecievers.TargetAll
                                    , HawkNetworkManager.DefaultInstance.GetTimestep(), bEnabled);
        }

        // If we are enabled
        if (bEnabled)
        {
            // Change this back to active
            SetIsOptimized(false);
        }

        // Clear the cache
        StaticEnableCache.Clear();

        // Cache all the scripts with a static state
        GetComponents<IPlayerVehicleEnableChanged>(StaticEnableCache);

        // For each of these found scripts
        for (int iCache = 0; iCache < StaticEnableCache.Count; iCache++)
        {
            // Invoke the enabled changed callback
            StaticEnableCache[iCache].OnVehicleEnabledChanged(bEnabled);
        }

        // Run the on vehicle enabled callback function
        onVehicleEnabledChanged?.Invoke(bEnabled);
    }

    public bool IsVehicleEnabled()
    {
        return enabled;
    }

    public void SetLockMovement(object handle, bool bLocked)
    {
        // If there is a player vehicle movement
        if (playerVehicleMovementBase)
        {
            // Set that lock
            playerVehicleMovementBase.SetLockMovement(handle, bLocked);
        }
    }

    /// <summary>
    /// Reference-counted by handle: the first distinct handle turns indestructibility on, and
    /// removing the last turns it off. A duplicate add, or removing an unknown handle, changes
    /// nothing.
    /// </summary>
    public void SetIndestructable(object handle, bool bIndestructable)
    {
        // If it should be indestructable
        if (bIndestructable)
        {
            // If we need to turn on
            if (!indestructableHandles.Contains(handle))
            {
                // Cache the handle
                indestructableHandles.Add(handle);

                // If this was the first handle
                if (indestructableHandles.Count == 1)
                {
                    this.bIndestructable = true;
                    onIndestructableChanged?.Invoke(this, this.bIndestructable);
                }
            }
        }
        // Otherwise
        else
        {
            // If we need to turn off
            if (indestructableHandles.Remove(handle) && indestructableHandles.Count == 0)
            {
                this.bIndestructable = false;
                onIndestructableChanged?.Invoke(this, this.bIndestructable);
            }
        }
    }

    public bool IsIndestructable()
    {
        return bIndestructable;
    }

    public bool IsLockedMovement()
    {
        return playerVehicleMovementBase && playerVehicleMovementBase.IsLockedMovement();
    }

    protected bool IsServer()
    {
        return networkObject != null && networkObject.IsServer();
    }

    public PlayerController GetDriverPlayerController()
    {
        return actionInteract == null ? null : actionInteract.GetDriverController();
    }

    public void IterateControllersInVehicle(System.Action<PlayerController> expression)
    {
        // If there is an action interact
        if (actionInteract)
        {
            // Get all the players sitting in this vehicle
            foreach (PlayerSeat seat in actionInteract.GetSeats())
            {
                // Get the occupier
                PlayerController occupier = seat.GetOccupier();

                // If there is an occupier and there is an expression to run 
                if (occupier && expression != null)
                {
                    // Execute the expression
                    expression(occupier);
                }
            }
        }
    }

    public ActionEnterExitInteract GetActionEnterExitInteract()
    {
        return actionInteract;
    }

    public WorldDynamicObject GetWorldDynamicObject()
    {
        return worldDynamicObject;
    }

    public GUIDComponent GetGUIDComponent()
    {
        // If there is no guid component
        if (!guidComponent)
        {
            // Get it
            guidComponent = GetComponent<GUIDComponent>();
        }

        // Return our guid component
        return guidComponent;
    }

    public PlayerVehicleCustomizeBase GetVehicleCustomize()
    {
        // If there is no vehicle customize component
        if (!vehicleCustomize)
        {
            // Grab it from ourselves
            vehicleCustomize = GetComponent<PlayerVehicleCustomizeBase>();
        }

        // Return our vehicle customizer
        return vehicleCustomize;
    }

    public PlayerVehicleMovement GetVehicleMovementBase()
    {
        return playerVehicleMovementBase;
    }

    public bool IsPersonalVehicle()
    {
        // Whether we are personally owned
        return bIsAPersonalVehicle;
    }

    public bool IsDriverTheOwner()
    {
        // Get the driver
        PlayerController driverPlayerController = GetDriverPlayerController();

        // True only when the driver's own employment component points back at this vehicle.
        return driverPlayerController && IsPersonalVehicle(driverPlayerController);
    }

    public bool IsPersonalVehicle(PlayerController playerController)
    {
        // If there is a player controller
        if (playerController)
        {
            // Get the employment component
            PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();

            // If there is an employment component
            if (playerControllerEmployment)
            {
                // Check if the player controller's personal vehicle is the same as us
                return playerControllerEmployment.GetPersonalVehicle() == this;
            }
        }

        return false;
    }

    public void SetIsPersonalVehicle(bool bIsAPersonalVehicle)
    {
        // If there is no network object (not loaded yet)
        if (networkObject == null)
        {
            // Do not proceed this
            return;
        }

        // If this was called for the client
        if (!networkObject.IsServer())
        {
            // Then print an error
            Debug.LogError("Clients cannot set whether this is a personal vehicle");
            return;
        }

        // Send the value to the clients
        networkObject.SendRPC(RPC_CLIENT_SET_IS_A_PERSONAL_VEHICLE, true, RPCRecievers.TargetAll, bIsAPersonalVehicle);

        // Correctly set this value, locally
        SetIsPersonalVehicle_Internal(bIsAPersonalVehicle);
    }

    private void SetIsPersonalVehicle_Internal(bool bIsAPersonalVehicle)
    {
        // Denote it's a personal vehicle
        this.bIsAPersonalVehicle = bIsAPersonalVehicle;
    }

    public void SetInteractable(bool bInteractable)
    {
        // If there is an action interact
        if (actionInteract)
        {
            // Set whether this is interactable
            actionInteract.SetInteractable(bInteractable, false);
        }
    }

    public void SetIsOptimized (bool bIsOptimized)
    {
        // If this value is the same as before and we do not need to call an initial value
        if (this.bIsOptimized == bIsOptimized && bOptimizedFirstSet)
        {
            // Skip further progress
            return;
        }

        // If we cannot optimized the vehicle
        if (isNotAllowedOptimizationHandles.Count > 0 && bIsOptimized == true)
        {
            // Skip this
            return;
        }

        // If we are checking the movement and it'll be okay to update the component or we are expected the first set for this
        if (!playerVehicleMovementBase || playerVehicleMovementBase.OnCheckIsOptimizedUpdated(bIsOptimized) || !bOptimizedFirstSet)
        {
            // Update the flag
            bOptimizedFirstSet = true;

            // Update the flag
            this.bIsOptimized = bIsOptimized;

            // Send out the is optimized component
            if (playerVehicleMovementBase)
            {
                playerVehicleMovementBase.OnIsOptimizedUpdated(bIsOptimized);
            }

            // If we are using the callback
            onOptimizationChanged?.Invoke(bIsOptimized);
        }
    }

    public float GetOptimizationRadius()
    {
        return optimizationRadius;
    }

    /// <summary>
    /// Forces the server to turn off the vehicle
    /// </summary>
    /// <param name="bIsActive">Whether to turn the vehicle off or not</param>
    public void ServerSetGameObjectActive(bool bIsActive)
    {
        // If the network object is null or is not the server or has already unity Destroyed (so we do not set inactive after it's unusable)
        if (networkObject == null || networkObject.IsServer() == false || bHasUnityDestroyed)
        {
            return;
        }

        // Force it on for the server
        gameObject.SetActive(bIsActive);

        // Force it to turn off
        networkObject.SendRPC(RPC_CLIENT_SET_GAMEOBJECT_ACTIVE, true, RPCRecievers.TargetAll,
                            HawkNetworkManager.DefaultInstance.GetTimestep(), bIsActive);
    }

    /// <summary>
    /// Called when the server has forced the vehicle to be destroyed
    /// </summary>
    /// <param name="reader">The reader object containing the network object</param>
    /// <param name="info">The sender/reciever of the message</param>
    private void ClientVehicleDestroy(HawkNetReader reader, HawkRPCInfo info)
    {
        // Vehicle is destroyed
        OnVehicleDestroyed();
    }

    /// <summary>
    /// Called on the client when setting the object enabled.
    /// </summary>
    /// <param name="reader">The reader stream containing the disabled netowrk behaviours</param>
    /// <param name="info">The sender of this packet</param>
    private void ClientSetVehicleEnabled(HawkNetReader reader, HawkRPCInfo info)
    {
        // If we are the server, skip out
        if (networkObject.IsServer())
        {
            return;
        }

        // Get the timestep - stop old packets from being recieved
        ulong timestep = reader.ReadUInt64();

        // If the previous packet is larger
        if (previousVehicleEnabledTimestep > timestep)
        {
            // Skip this old packet
            return;
        }

        // Update the new packet we are reading
        previousVehicleEnabledTimestep = timestep;

        // Read the next boolean
        SetVehicleEnabled(reader.ReadBoolean());
    }

    /// <summary>
    /// Called when the user is requesting this vehicle to change their personal vehicle status
    /// </summary>
    /// <param name="reader">The stream to read from</param>
    /// <param name="info">The user requesting this</param>
    private void ClientSetIsAPersonalVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // Read it in
        SetIsPersonalVehicle_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Called when the client should be active or not
    /// </summary>
    /// <param name="reader">The reader containing the active boolean from the server</param>
    /// <param name="info">The sender, reciever of this message</param>
    private void ClientSetGameObjectActive(HawkNetReader reader, HawkRPCInfo info)
    {
        // If we are the server, skip out
        if (networkObject.IsServer())
        {
            return;
        }

        // Get the timestep 
        ulong timestep = reader.ReadUInt64();

        // If our timestep is greater than the provided timestep
        if (timestepActive >= timestep)
        {
            // This packet is out towards the vehicle, so skip this packet from inlfuencing
            return;
        }

        // Update the timestep active
        timestepActive = timestep;

        // Read if the gameobject is active from the stream
        bool bIsActive = reader.ReadBoolean();

        // If the gameObject is active
        gameObject.SetActive(bIsActive);
    }

    private void OnDrawGizmosSelected()
    {
        if (bDebugOptimizationRadius)
        {
            Gizmos.color = Color.magenta;

            Gizmos.DrawWireSphere(this.transform.position, this.optimizationRadius);
        }
    }
}
