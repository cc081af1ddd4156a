/*
 * Lets players enter and leave a seated object such as a vehicle. The server decides every change
 * and clients mirror it. On the server, EnterAction and ExitAction update the VehicleInfo roster,
 * place or release the character through the seat allocation, and fire hooks and events; they then
 * call ServerVehicleInfoUpdate, which sends the serialized roster to all peers one frame later.
 * Clients accept a roster only when its timestep is newer than the last one seen, then compare it
 * with the previous roster to raise the same entered, exited and driver-changed events. An
 * interactable flag is replicated the same way, and when the owning world object is replaced every
 * occupant is moved to the matching component on the replacement.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionEnterExitInteract : BaseActionEnterExitInteract
{
    #region Fields

    /// <summary>
    /// Hip rigidbody speed at or above which a player leaving a seat is knocked out; for example, a
    /// hip moving at 25 knocks the player out, and one at 19.9 does not.
    /// </summary>
    private const float KNOCKOUT_EXIT_FORCE = 20;

    /// <summary>
    /// Holds the seat list and which player sits in which seat; HandleEnterVehicle and
    /// HandleExitVehicle occupy and free seats through it, and its seat count caps how many players
    /// may be inside.
    /// </summary>
    [SerializeField]
    protected VehicleSeatAllocation seatAllocation = new VehicleSeatAllocation();
    [SerializeField]
    protected CameraFocus cameraFocus;
    /// <summary>
    /// When set, a leaving player is always placed at their own seat's exit point without the
    /// raycast check.
    /// </summary>
    [SerializeField]
    protected bool bDisableExitCollisionCheck;
    /// <summary>
    /// Replicated from the server; IsAvaliableToEnter refuses entry while false, but server-side
    /// entry through EnterAction does not look at it.
    /// </summary>
    [SerializeField]
    protected bool bInteractable = true;

    /// <summary>
    /// Roster of players inside and who drives; each accepted update replaces the whole instance,
    /// so a reference taken earlier through GetVehicleInfo can go stale.
    /// </summary>
    protected VehicleInfo vehicleInfo = new VehicleInfo();

    /// <summary>
    /// Found on this GameObject or a parent; its replacement event moves the occupants across, and
    /// EnterAction forces a replacement after each successful entry.
    /// </summary>
    protected WorldDynamicObject worldDynamicObject;

    /// <summary>
    /// Set when SetInteractable runs before the network object exists, so that NetworkStart can
    /// send the value once the server is running.
    /// </summary>
    protected bool bInteractableStartDirty;
    #endregion

    #region RPC Fields

    /// <summary>
    /// RPC ids assigned in RegisterRPCs and used when the server sends roster and interactable
    /// updates.
    /// </summary>
    private byte RPC_CLIENT_VEHICLE_INFO_UPDATE;
    private byte RPC_CLIENT_INTERACTABLE;

    #endregion

    #region Setups

    /// <summary>
    /// Subscribes OnReplacement to the owning world object, if one exists on this GameObject or up
    /// its parents.
    /// </summary>
    protected override void OnSetup()
    {
        base.OnSetup();

        worldDynamicObject = UnityExtensions.GetComponentElseParent<WorldDynamicObject>(gameObject);
        if (worldDynamicObject != null)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised on the server when an entry, exit, evacuation or transfer changes the driver, and on
    /// clients when a received roster names a different driver.
    /// </summary>
    public delegate void ActionEnterExitDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver);
    public Action<PlayerController> onPlayerPreEnter;
    public Action<PlayerController> onPlayerEntered;
    public Action<PlayerController> onPlayerExited;
    public ActionEnterExitDriverChanged onDriverChanged;

    #endregion

    #region RPCs

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_VEHICLE_INFO_UPDATE = networkObject.RegisterRPC(ClientVehicleInfoUpdate);
        RPC_CLIENT_INTERACTABLE = networkObject.RegisterRPC(ClientInteractable);
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Forces the send, because the stored value already equals bInteractable and an unforced
        // call would return early.
        if (bInteractableStartDirty && networkObject.IsServer())
        {
            SetInteractable(bInteractable, true);
        }
    }

    #endregion

    #region Action Functions

    #region Enter

    /// <summary>
    /// Only the server changes the roster; clients return after the base call. The driver is read
    /// before Add so that a change caused by this entry can be detected and reported. Steps run in
    /// order: pre-enter hooks, seat placement, roster broadcast, optional success reply, entered
    /// hooks, camera focus, then the world object replacement. The entry check leaves out
    /// bInteractable, so server-driven entry works on a non-interactable object. A full roster or a
    /// failed base check sends a failed-request reply.
    /// </summary>
    protected override void EnterAction(PlayerController playerController, bool bInformPlayer = true)
    {
        base.EnterAction(playerController, true);

        if (!networkObject.IsServer())
            return;

        if (!playerController)
            return;

        if (!gameObject.activeInHierarchy)
            return;

        if (IsAvaliableToEnter_NoInteract(playerController))
        {
            PlayerController previousDriver = GetDriverController();

            vehicleInfo.Add(playerController);

            if (previousDriver != GetDriverController())
                onDriverChanged?.Invoke(this, previousDriver, GetDriverController());

            OnPlayerPreEnter(playerController);
            onPlayerPreEnter?.Invoke(playerController);

            HandleEnterVehicle(playerController);
            // The broadcast is deferred by one frame, so clients receive the roster as it stands
            // after this frame's changes.
            ServerVehicleInfoUpdate();

            if (bInformPlayer)
                ServerSuccessfullyEntered(playerController);

            OnPlayerEntered(playerController);

            onPlayerEntered?.Invoke(playerController);

            // Points the entering player's camera at this object only when a focus is assigned.
            if (cameraFocus)
                playerController.SetOwnerCameraFocus(cameraFocus, true);

            if (worldDynamicObject)
            {
                worldDynamicObject.ForceReplacement();
            }
        }
        else
        {
            ServerFailedRequest(playerController);
        }
    }

    #endregion

    #region Exit

    /// <summary>
    /// The driver is read before Remove so that the driver leaving reports a change. If the player
    /// was not in the roster, nothing is released and no events fire. Both the success and failure
    /// replies go out only when bInformPlayer is set, which lets OnReplacement exit players without
    /// telling them.
    /// </summary>
    protected override void ExitAction(PlayerController playerController, bool bInformPlayer = true)
    {
        base.ExitAction(playerController, true);

        if (!networkObject.IsServer())
            return;

        if (!playerController)
            return;

        PlayerController previousDriver = GetDriverController();

        bool bRemovedSuccessfully = vehicleInfo.Remove(playerController);

        if (previousDriver != GetDriverController())
            onDriverChanged?.Invoke(this, previousDriver, GetDriverController());

        if (bRemovedSuccessfully)
        {
            HandleExitVehicle(playerController);
            ServerVehicleInfoUpdate();

            if (bInformPlayer)
                ServerSuccessfullyExited(playerController);

            OnPlayerExited(playerController);

            onPlayerExited?.Invoke(playerController);
        }
        else
        {
            if (bInformPlayer)
                ServerFailedRequest(playerController);
        }
    }

    #endregion

    #region Handles

    protected virtual void OnPlayerPreEnter(PlayerController playerController)
    {
        
    }

    protected virtual void OnPlayerEntered(PlayerController playerController)
    {
        
    }

    protected virtual void OnPlayerExited(PlayerController playerController)
    {
        
    }

    /// <summary>
    /// Acts only when the seat allocation gives the player a seat. The character switches to
    /// discrete collision and drops anything held. It then takes the seat's pose (sit, stand or
    /// saddle), attached to the seat's rigidbody and transform, and loses its controls. A pose
    /// other than those three leaves the animation unchanged.
    /// </summary>
    protected virtual void HandleEnterVehicle(PlayerController playerController)
    {
        PlayerSeat playerSeat;
        if (seatAllocation.OccupySeat(playerController, out playerSeat))
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
                if (playerCharacterMovement)
                {
                    playerCharacterMovement.SetCollisionDetection(CollisionDetectionMode.Discrete);
                }

                PlayerBody playerBody = playerCharacter.GetPlayerBody();
                if (playerBody)
                {
                    playerBody.ForceLetGoEverything();
                }

                PlayerCharacterAnimController playerCharacterAnimController = playerCharacter.GetPlayerCharacterAnimController();
                if (playerCharacterAnimController)
                {
                    SeatPose seatPose = playerSeat.GetSeatPose();
                    switch (seatPose)
                    {
                        case SeatPose.Sit:
                            playerCharacterAnimController.Sitdown(playerSeat.GetAttachType(), playerSeat.GetSeatRigidbody(), playerSeat.GetSeatTransform(), playerSeat.IsDriveMode());
                            break;
                        case SeatPose.Stand:
                            playerCharacterAnimController.Stand(playerSeat.GetAttachType(), playerSeat.GetSeatRigidbody(), playerSeat.GetSeatTransform(), playerSeat.IsDriveMode());
                            break;
                        case SeatPose.Saddle:
                            playerCharacterAnimController.Saddle(playerSeat.GetAttachType(), playerSeat.GetSeatRigidbody(), playerSeat.GetSeatTransform(), playerSeat.IsDriveMode());
                            break;
                    }
                }

                PlayerCharacterInput playerCharacterInput = playerCharacter.GetPlayerCharacterInput();
                if (playerCharacterInput)
                {
                    playerCharacterInput.DisableControls(playerController);
                }

                playerController.SetPlayerTransform(transform); //Change Character Transform parent to this -> To sync camera focus
            }
        }
    }

    /// <summary>
    /// Undoes HandleEnterVehicle only if the player held a seat. Collision returns to continuous
    /// dynamic, animation returns to default, and the transform goes back to the character before
    /// controls are re-enabled. The character is then placed at an exit point if the seat has one,
    /// knocked out if the hip is moving fast, and given back its own camera focus in most cases.
    /// </summary>
    protected virtual void HandleExitVehicle(PlayerController playerController)
    {
        PlayerSeat playerSeat;
        if (seatAllocation.UnoccupySeat(playerController, out playerSeat))
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                PlayerCharacterMovement playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
                if (playerCharacterMovement)
                {
                    playerCharacterMovement.SetCollisionDetection(CollisionDetectionMode.ContinuousDynamic);
                }

                PlayerCharacterAnimController playerCharacterAnimController = playerCharacter.GetPlayerCharacterAnimController();
                if (playerCharacterAnimController)
                    playerCharacterAnimController.Default();

                //Set Player transform before re-enable controls to avoid bugs (no clothings)
                playerController.SetPlayerTransform(playerCharacter.GetPlayerTransform()); //Change character transform parent back to character

                PlayerCharacterInput playerCharacterInput = playerCharacter.GetPlayerCharacterInput();
                if (playerCharacterInput)
                {
                    playerCharacterInput.EnableControls(playerController);
                }

                Transform playerExitTransform = playerSeat.GetSeatExitTransform();
                if (playerExitTransform)
                {
                    //Do a simple collision check below vehicle when exit
                    Vector3 exitPosition = transform.position + Vector3.up * 10; //just incase if nowhere was avaliable to exit
                    Quaternion exitRotation = Quaternion.identity;
                    
                    // Uses the player's own seat exit when the check is off or its path is clear.
                    // Otherwise it takes the first seat, in seat order, whose exit path is clear;
                    // if none is clear, the point 10 units above the object's origin is kept.
                    if (!bDisableExitCollisionCheck && !IsSeatClearToExit(playerSeat))
                    {
                        PlayerSeat[] playerSeats = seatAllocation.GetSeats();
                        for (int i = 0; i < playerSeats.Length; i++)
                        {
                            PlayerSeat seat = playerSeats[i];
                            if (!seat)
                                continue;

                            Transform seatExitTransform = seat.GetSeatExitTransform();
                            if (seatExitTransform && IsSeatClearToExit(seat))
                            {
                                exitPosition = seatExitTransform.position;
                                exitRotation = seatExitTransform.rotation;
                                break; //Get the first one and we just ignore the rest
                            }
                        }
                    }
                    else
                    {
                        exitPosition = playerExitTransform.position;
                        exitRotation = playerExitTransform.rotation;
                    }

                    playerCharacter.SetPlayerPositionAndRotation(exitPosition, exitRotation, false);
                }

                Rigidbody hipRigidbody = playerCharacter.GetHipRigidbody();
                if (hipRigidbody)
                {
                    // Example: a hip speed of exactly 20 meets the limit and knocks the player
                    // out; 19 does not.
                    if (hipRigidbody.velocity.magnitude >= KNOCKOUT_EXIT_FORCE)
                    {
                        playerCharacter.GetRagdollController()?.Knockout();
                    }
                }

                // Leaves the vehicle's camera focus in place only when the world object exists, is
                // the original and moves scene on chunk change; in every other case the
                // character's own focus is restored.
                if (!worldDynamicObject || !worldDynamicObject.IsOrignalObject() || !worldDynamicObject.IsMoveSceneOnChunkChanged())
                {
                    CameraFocus controlCameraFocus = playerCharacter.GetCameraFocus();
                    playerController.SetOwnerCameraFocus(controlCameraFocus, true);
                }
            }
        }
    }

    /// <summary>
    /// Casts from the seat to its exit point, skipping the Ragdoll layer and triggers. Hits on this
    /// object, on its children, or on the body joined to it by a ConfigurableJoint on this
    /// GameObject don't count; any other hit blocks the exit. A seat without an exit point counts
    /// as clear.
    /// </summary>
    private bool IsSeatClearToExit(PlayerSeat seat)
    {
        Transform exitTransform = seat.GetSeatExitTransform();
        if (exitTransform)
        {
            Vector3 diff = exitTransform.position - seat.GetSeatTransform().position;

            ConfigurableJoint configurableJoint = GetComponent<ConfigurableJoint>();

            RaycastHit[] raycastHits = Physics.RaycastAll(seat.GetSeatTransform().position,
                diff.normalized, diff.magnitude, ~LayerMask.GetMask("Ragdoll"), QueryTriggerInteraction.Ignore);

            for (int i = 0; i < raycastHits.Length; i++)
            {
                RaycastHit hit = raycastHits[i];

                if (hit.collider.transform.IsChildOf(transform) || hit.collider.transform == transform)
                    continue;

                if (configurableJoint && configurableJoint.connectedBody &&
                    hit.collider.attachedRigidbody == configurableJoint.connectedBody)
                    continue;

                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Server only. Releases every occupant and sends each one an exit reply, ragdolling them when
    /// asked. It then reports the driver change to null once and clears the roster in one step
    /// instead of removing players one by one.
    /// </summary>
    public void EvacuateAll(bool bRagdollOnExit = true)
    {
        if (!networkObject.IsServer())
            return;

        PlayerController driversPlayer = GetDriverController();

        List<PlayerControllerMessage> playerControllerMsgs = vehicleInfo.GetControllersInVehicle();
        for (int i = 0; i < playerControllerMsgs.Count; i++)
        {
            PlayerControllerMessage playerControllerMessage = playerControllerMsgs[i];
            HandleExitVehicle(playerControllerMessage.controller);

            ServerSuccessfullyExited(playerControllerMessage.controller);
            // Hooks and events fire only for controllers that still exist, while the release and
            // the exit reply are attempted for every entry.
            if (playerControllerMessage.controller)
            {
                PlayerCharacter playerCharacter = playerControllerMessage.controller.GetPlayerCharacter();
                if (playerCharacter)
                {
                    if (bRagdollOnExit)
                    {
                        RagdollController ragdollController = playerCharacter.GetRagdollController();
                        if (ragdollController)
                        {
                            ragdollController.Ragdoll();
                        }
                    }
                }

                OnPlayerExited(playerControllerMessage.controller);
                onPlayerExited?.Invoke(playerControllerMessage.controller);
            }
        }

        onDriverChanged?.Invoke(this, driversPlayer, null);

        vehicleInfo.Clear();
        ServerVehicleInfoUpdate();
    }

    /// <summary>
    /// Like EvacuateAll, but the driver stays seated and each other player is removed from the
    /// roster in turn; no driver change is reported because the driver is unchanged.
    /// </summary>
    public void EvacuateAllExceptDriver(bool bRagdollOnExit = true)
    {
        if (!networkObject.IsServer())
            return;

        PlayerController driversPlayer = GetDriverController();

        List<PlayerControllerMessage> playerControllerMsgs = vehicleInfo.GetControllersInVehicle();
        // Walks from the last entry down, so removing the current player at the end of each pass
        // cannot shift the entries still to be visited.
        for (int i = playerControllerMsgs.Count - 1; i >= 0; i--)
        {
            PlayerControllerMessage playerControllerMessage = playerControllerMsgs[i];
            if (playerControllerMessage.controller == driversPlayer)
                continue;

            HandleExitVehicle(playerControllerMessage.controller);

            ServerSuccessfullyExited(playerControllerMessage.controller);

            if (playerControllerMessage.controller)
            {
                PlayerCharacter playerCharacter = playerControllerMessage.controller.GetPlayerCharacter();
                if (playerCharacter)
                {
                    if (bRagdollOnExit)
                    {
                        RagdollController ragdollController = playerCharacter.GetRagdollController();
                        if (ragdollController)
                        {
                            ragdollController.Ragdoll();
                        }
                    }
                }

                OnPlayerExited(playerControllerMessage.controller);
                onPlayerExited?.Invoke(playerControllerMessage.controller);
            }
            
            vehicleInfo.Remove(playerControllerMessage.controller);
        }

        ServerVehicleInfoUpdate();
    }

    /// <summary>
    /// Moves occupants seat by seat from one component to another. Each player found in a source
    /// seat is removed from the source roster, with driver-change, release and exit events. The
    /// player is then entered into the destination through EnterAction, which applies the
    /// destination's seat-count check and does nothing on a client. Entry is attempted even if the
    /// source roster did not list the player.
    /// </summary>
    public static void Transfer(ActionEnterExitInteract from, ActionEnterExitInteract to)
    {
        int seatCount = from.seatAllocation.GetSeatCount();
        for (int i = 0; i < seatCount; i++)
        {
            PlayerController playerController = from.seatAllocation.GetSeat(i).GetOccupier();
            if (playerController)
            {
                PlayerController previousDriver = from.GetDriverController();
                if (from.vehicleInfo.Remove(playerController))
                {
                    if (previousDriver != from.GetDriverController())
                        from.onDriverChanged?.Invoke(from, previousDriver, from.GetDriverController());

                    from.HandleExitVehicle(playerController);
                    from.ServerVehicleInfoUpdate();

                    from.OnPlayerExited(playerController);
                    from.onPlayerExited?.Invoke(playerController);
                }

                to.EnterAction(playerController, true);
            }
        }
    }

    #endregion

    #endregion

    #region World Dynamic Object

    /// <summary>
    /// Moves all the controllers in the vehicle when vehicle gets replaced
    /// </summary>
    /// <param name="replacementObject"></param>
    private void OnReplacement(HawkNetworking.HawkNetworkObject replacementObject)
    {
        // Only the server moves occupants; clients learn of the move from the roster updates.
        if (!networkObject.IsServer())
            return;

        List<PlayerControllerMessage> controllersInVehicle = vehicleInfo.GetControllersInVehicle();

        // A copy is taken because ExitAction removes players from vehicleInfo, and both the exit
        // loop and the later re-entry need the full list.
        List<PlayerControllerMessage> controllersInVehicleCopy = new List<PlayerControllerMessage>();
        controllersInVehicleCopy.AddRange(controllersInVehicle);

        //Exit all from this vehicle
        for (int i = controllersInVehicleCopy.Count - 1; i >= 0; i--)
        {
            PlayerController playerController = controllersInVehicleCopy[i].controller;
            // Exits without any reply to the player, since the player is about to be moved into
            // the replacement.
            ExitAction(playerController, false);
        }

        //Get the replacement object
        HawkNetworking.HawkNetworkBehaviour replacementObjectBase = replacementObject.GetNetworkBehaviour();
        if (replacementObjectBase)
        {
            Transform replacementTransform = replacementObjectBase.transform;
            // Example: a replacement named "Car(Clone)" gives "Car". If this object's name
            // contains "Car", the replacement's base transform is used; otherwise the
            // replacement's children are searched for an interact component whose GameObject name
            // equals this one.
            string replacementObjectName = replacementTransform.name.Replace("(Clone)", "");

            //Try to get type ActionEnterExitInteract from the replacement if object name doesn't match
            if (!transform.name.Contains(replacementObjectName))
            {
                //Try to match the object name of this object in the replacement object hierarchy
                ActionEnterExitInteract[] replacementInteractions = replacementObjectBase.GetComponentsInChildren<ActionEnterExitInteract>();
                for (int i = 0; i < replacementInteractions.Length; i++)
                {
                    if (replacementInteractions[i].gameObject.name == gameObject.name)
                    {
                        replacementTransform = replacementInteractions[i].transform;
                        break;
                    }
                }
            }

            if (!replacementTransform)
            {
                replacementTransform = replacementObjectBase.transform; //Use replacement base transform
            }

            if (replacementTransform)
            {
                ActionEnterExitInteract replacementInteractable = replacementTransform.gameObject.GetComponent<ActionEnterExitInteract>();
                // Re-entry is queued to run on the main thread in LateUpdate instead of running
                // now. Each saved player then requests entry on the interact component found on
                // the chosen transform, if there is one.
                HawkNetworking.MainThreadManager.Run(() =>
                {
                    if (replacementInteractable)
                    {
                        for (int i = 0; i < controllersInVehicleCopy.Count; i++)
                        {
                            replacementInteractable.RequestEnter(controllersInVehicleCopy[i].controller);
                        }
                    }
                }, HawkNetworking.UpdateMode.LateUpdate, true);
            }
        }
    }

    #endregion

    #region Vehicle Info Updates

    /// <summary>
    /// Server only, and does nothing before the network object exists. Any pending send is stopped
    /// and a new one is started on the shared NetworkCoroutine, so the roster sent is the latest
    /// one.
    /// </summary>
    private void ServerVehicleInfoUpdate()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (serverSendInfoCoroutine != null)
        {
            StopCoroutine(serverSendInfoCoroutine);
            serverSendInfoCoroutine = null;
        }

        if (HawkNetworking.NetworkCoroutine.Instance)
        {
            serverSendInfoCoroutine = HawkNetworking.NetworkCoroutine.Instance.StartCoroutine(ServerVehicleInfoUpdate_Internal());
        }
    }

    Coroutine serverSendInfoCoroutine;
    ulong vehicleInfoStamp;
    /// <summary>
    /// Sends the roster, stamped with the current network timestep, to all peers so that receivers
    /// can discard older updates.
    /// </summary>
    IEnumerator ServerVehicleInfoUpdate_Internal()
    {
        yield return null; //At the end of the frame - ServerVehicleInfoUpdate is called in the middle of the frame
        networkObject.SendRPC(RPC_CLIENT_VEHICLE_INFO_UPDATE, true, HawkNetworking.RPCRecievers.All,
            HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep(), HawkNetworking.SerializerDeserializerExtensions.SerializeNonAlloc(vehicleInfo));
        serverSendInfoCoroutine = null;
    }

    /// <summary>
    /// Reads the flag and then the timestep, the order in which SetInteractable writes them. The
    /// flag is applied only if its timestep is newer than the last one applied, and the server
    /// keeps its own value.
    /// </summary>
    private void ClientInteractable(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        if (networkObject.IsServer())
            return;

        bool bInteractable = reader.ReadBoolean();
        ulong timeStep = reader.ReadUInt64();

        if (timeStep > setInteractableTimestep)
        {
            setInteractableTimestep = timeStep;
            this.bInteractable = bInteractable;
        }
    }

    ulong setInteractableTimestep;
    /// <summary>
    /// Drops any roster whose timestep is not newer than the last one accepted; for example, with
    /// 50 stored, updates stamped 48 or 50 are ignored and 51 is taken. After swapping in the new
    /// roster, it compares the two. A changed driver raises onDriverChanged, players only in the
    /// old roster get exit hooks, players only in the new one get entry hooks, and null controllers
    /// are skipped.
    /// </summary>
    private void ClientVehicleInfoUpdate(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info) //Clients will call this
    {
        ulong timeStep = reader.ReadUInt64();
        if (vehicleInfoStamp >= timeStep)
            return;

        vehicleInfoStamp = timeStep;

        VehicleInfo newVehicleInfo = reader.ReadBytesAndSize().Deserialize<VehicleInfo>();

        VehicleInfo prevVehicleInfo = vehicleInfo;
        vehicleInfo = newVehicleInfo;

        // If either roster is null, the swap still happens but no events fire.
        if (newVehicleInfo != null && prevVehicleInfo != null)
        {
            if (newVehicleInfo.GetDriverController() != prevVehicleInfo.GetDriverController())
                onDriverChanged?.Invoke(this, prevVehicleInfo.GetDriverController(), newVehicleInfo.GetDriverController());

            List<PlayerControllerMessage> controllersInVehiclePrev = prevVehicleInfo.GetControllersInVehicle();
            List<PlayerControllerMessage> controllersInVehicleNew = newVehicleInfo.GetControllersInVehicle();

            foreach (PlayerControllerMessage playerControllerMessage in controllersInVehiclePrev)
            {
                if (!playerControllerMessage.controller)
                    continue;

                if(!controllersInVehicleNew.Exists(x => x != null && x.controller == playerControllerMessage.controller))
                {
                    OnPlayerExited(playerControllerMessage.controller);
                    onPlayerExited?.Invoke(playerControllerMessage.controller);
                }
            }

            foreach (PlayerControllerMessage playerControllerMessage in controllersInVehicleNew)
            {
                if (!playerControllerMessage.controller)
                    continue;

                if (!controllersInVehiclePrev.Exists(x => x != null && x.controller == playerControllerMessage.controller))
                {
                    OnPlayerEntered(playerControllerMessage.controller);
                    onPlayerEntered?.Invoke(playerControllerMessage.controller);
                }
            }
        }
    }

    #endregion

    #region Additional Functions

    /// <summary>
    /// Does nothing when the value is unchanged unless forced, and only the server may change it.
    /// The value is stored and then broadcast with the current timestep. Before the network object
    /// exists, it is marked dirty for NetworkStart instead.
    /// </summary>
    public void SetInteractable(bool bInteractable, bool bForce = false)
    {
        if (this.bInteractable == bInteractable && !bForce)
        {
            return;
        }

        if (!HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            Debug.LogError($"Clients cannot set interactable {gameObject.name}", gameObject);
            return;
        }

        this.bInteractable = bInteractable;

        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_CLIENT_INTERACTABLE, true, HawkNetworking.RPCRecievers.All, 
                bInteractable, HawkNetworking.HawkNetworkManager.DefaultInstance.GetTimestep());
        }
        else
        {
            //Not setup yet
            bInteractableStartDirty = true;
        }
    }

    /// <summary>
    /// Example: with two seats and two players inside, 2 &lt; 2 is false, so entry is refused even
    /// when every other check passes.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController) &&
            vehicleInfo.GetControllersInVehicleCount() < seatAllocation.GetSeatCount() &&
            bInteractable;
    }

    /// <summary>
    /// EnterAction uses this check, so server-driven entry ignores bInteractable while still
    /// respecting the seat count.
    /// </summary>
    protected virtual bool IsAvaliableToEnter_NoInteract(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController) &&
            vehicleInfo.GetControllersInVehicleCount() < seatAllocation.GetSeatCount();
    }

    public int GetControllersInVehicleCount()
    {
        return vehicleInfo.GetControllersInVehicleCount();
    }

    public PlayerController GetDriverController()
    {
        return vehicleInfo.GetDriverController();
    }

    public VehicleInfo GetVehicleInfo()
    {
        return vehicleInfo;
    }

    public PlayerSeat GetDriversSeat()
    {
        return seatAllocation.GetDriversSeat();
    }

    public PlayerSeat GetSeat(int index)
    {
        return seatAllocation.GetSeat(index);
    }

    public PlayerSeat[] GetSeats()
    {
        return seatAllocation.GetSeats();
    }

    public int GetSeatCount()
    {
        return seatAllocation.GetSeatCount();
    }

    public int GetSeatIndex(PlayerSeat playerSeat)
    {
        return seatAllocation.GetSeatIndex(playerSeat);
    }

    public void SetCameraFocus(CameraFocus cameraFocus)
    {
        this.cameraFocus = cameraFocus;
    }

    public CameraFocus GetCameraFocus()
    {
        return cameraFocus;
    }

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset; here it picks up a
    /// CameraFocus on the same GameObject.
    /// </summary>
    protected virtual void Reset()
    {
        cameraFocus = GetComponent<CameraFocus>();
    }

    #endregion
}
