/*
 * Drives a networked elevator whose lift platform moves between configured floor positions, with
 * sliding door pairs on the car and on each floor. The server runs the simulation in FixedUpdate
 * as a cycle. A floor request marks the doors to close, and the lift slides to the target once no
 * door is still moving. Arrival then flips the doors to open and announces the floor. The b-flags
 * and the current and target floor fields carry this state between steps, and only the server
 * advances it. Clients get RPCs for moving and reached-floor changes, which drive the moving loop
 * sound, the arrival ding and the callbacks.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// One stop of the elevator: where the lift should end up, an optional door pair opened on arrival,
/// and a predicate that must be true for the floor to be chosen; a null predicate counts as always
/// reachable.
/// </summary>
[Serializable]
internal class ElevatorFloor
{
    public ElevatorDoor floorDoor;

    public Transform floorTransform;

    public PredicateComponent canReachedPredicate;

    public void Start()
    {
        if (floorDoor != null)
        {
            floorDoor.Start();
        }
    }
}

/// <summary>
/// Two sliding panels whose closed positions are captured from their local positions in Start, so
/// the panels must be placed closed in the scene; the open positions are computed from these
/// captured values.
/// </summary>
[Serializable]
internal class ElevatorDoor
{
    public Transform leftSideDoor;

    public Transform rightSideDoor;

    [NonSerialized]
    public Vector3 leftSideDoorClosedPosition;

    [NonSerialized]
    public Vector3 rightSideDoorClosedPosition;

    public void Start()
    {
        if (leftSideDoor)
        {
            leftSideDoorClosedPosition = leftSideDoor.localPosition;
        }

        if (rightSideDoor)
        {
            rightSideDoorClosedPosition = rightSideDoor.localPosition;
        }
    }
}

[DisallowMultipleComponent]
[RequireComponent(typeof(ToolChunkSorter))]
public class Elevator : StaticObject, IGrabInteract
{
    public delegate void OnMovingChangedDelegate(bool bMoving);

    public delegate void OnReachedFloor(int floorNum);

    /// <summary>
    /// Units per second; at Unity's default 0.02 s fixed step the lift advances 0.1 units per step.
    /// </summary>
    private const float ElevatorSpeed = 5f;

    /// <summary>
    /// Panel speed in units per second, so a full 1.5-unit opening takes about 1.5 seconds.
    /// </summary>
    private const float ElevatorDoorSpeed = 1f;

    public OnMovingChangedDelegate onMovingChanged;

    public OnReachedFloor onReachedFloor;

    private byte RPC_CLIENT_MOVING;

    private byte RPC_CLIENT_REACHED_FLOOR;

    [Header("Elevator")]
    [SerializeField]
    private ElevatorDoor elevatorDoor;

    [SerializeField]
    private ElevatorFloor[] elevatorFloors;

    [SerializeField]
    private Platform liftItself;

    private Rigidbody liftRigidbody;

    private int currentFloorIndex;

    private int targetFloorIndex;

    private bool bMoving;

    /// <summary>
    /// When true the car's doors head to closed, when false to open; only read while bDoorsInMotion
    /// is set.
    /// </summary>
    private bool bCloseElevatorDoors;

    private bool bCloseCurrentFloorDoors;

    /// <summary>
    /// While set, the server animates doors and holds the lift still; the lift moves only after
    /// this clears.
    /// </summary>
    private bool bDoorsInMotion;

    /// <summary>
    /// Floor whose doors animate with the car's. It still points to the departure floor while doors
    /// close and switches to the target on arrival, so the arrival floor's doors are the ones that
    /// open.
    /// </summary>
    private ElevatorFloor currentFloor;

    private ElevatorFloor targetFloor;

    [Header("Sound")]
    [SerializeField]
    [EventRef]
    private string movingSound = "event:/Objects/Objects_Elevator_Small";

    [SerializeField]
    [EventRef]
    private string reachedSound = "event:/Objects/Objects_Elevator_Ding";

    private EventInstance movingEvent;

    private HawkTransformSync transformSync;

    protected override void Awake()
    {
        base.Awake();
        if (liftRigidbody)
        {
            liftRigidbody.isKinematic = true;
        }

        // Closed door positions must be captured before any door simulation moves the panels.
        elevatorDoor?.Start();
        foreach (ElevatorFloor elevatorFloor in elevatorFloors)
        {
            elevatorFloor.Start();
        }

        transformSync = GetComponent<HawkTransformSync>();
    }

    protected override void Start()
    {
        base.Start();
        if (liftItself)
        {
            // This body is the one moved by MovePosition and the one the sounds attach to.
            liftRigidbody = liftItself.GetRigidbody();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_MOVING = networkObject.RegisterRPC(ClientSetMoving);
        RPC_CLIENT_REACHED_FLOOR = networkObject.RegisterRPC(ClientReachedFloor);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        // Only the server advances the elevator state.
        if (networkObject.IsServer())
        {
            ServerFixedUpdate();
        }
    }

    private void ServerFixedUpdate()
    {
        // Doors and lift never move in the same step; pending door motion always finishes first.
        if (!bDoorsInMotion)
        {
            ServerSimulateLiftMovement();
        }
        else
        {
            ServerSimulateDoors();
        }
    }

    private void ServerSimulateLiftMovement()
    {
        if (targetFloor == null || !targetFloor.floorTransform)
        {
            return;
        }

        if (!liftRigidbody)
        {
            return;
        }

        if (bMoving && !bDoorsInMotion)
        {
            // MoveTowards never overshoots, so the final partial step lands exactly on the floor
            // position.
            Vector3 nextPosition = Vector3.MoveTowards(liftRigidbody.position, targetFloor.floorTransform.position, Time.fixedDeltaTime * ElevatorSpeed);
            liftRigidbody.MovePosition(nextPosition);
            // Within 0.1 units counts as arrival; ServerOnFloorReached clears bMoving, so this
            // block does not fire again until the next request.
            if (Vector3.Distance(liftRigidbody.position, targetFloor.floorTransform.position) < 0.1f)
            {
                currentFloor = targetFloor;
                currentFloorIndex = targetFloorIndex;
                ServerOnFloorReached(currentFloorIndex);
            }
        }
    }

    /// <summary>
    /// Switches the cycle to opening: both door sets target open and the door phase starts.
    /// SetMoving(false) must run before ReachedFloor, because the ding only plays once the moving
    /// sound instance is gone.
    /// </summary>
    private void ServerOnFloorReached(int floor)
    {
        bCloseElevatorDoors = false;
        bDoorsInMotion = true;
        bCloseCurrentFloorDoors = false;
        SetMoving(bMoving: false);
        ReachedFloor(floor);
    }

    private void ServerSimulateDoors()
    {
        bool bStillMoving = false;
        bool bFloorDoorStillMoving = false;
        // ServerSimulateDoor returns true on arrival, so the negation marks a door still moving;
        // the close flag is inverted into the open argument.
        bStillMoving |= !ServerSimulateDoor(elevatorDoor, !bCloseElevatorDoors);
        // A current floor without a transform has its doors skipped and counts as settled.
        if (currentFloor != null && currentFloor.floorTransform)
        {
            bFloorDoorStillMoving |= !ServerSimulateDoor(currentFloor.floorDoor, !bCloseCurrentFloorDoors);
        }

        bStillMoving |= bFloorDoorStillMoving;
        // The door phase ends only when every simulated door has arrived, letting the lift move on
        // the next step.
        if (!bStillMoving)
        {
            bDoorsInMotion = false;
        }
    }

    /// <summary>
    /// Moves both panels one step toward their captured closed positions or 1.5 units apart along
    /// the local z axis (left +z, right -z). A missing door or panel counts as arrived.
    /// </summary>
    private bool ServerSimulateDoor(ElevatorDoor door, bool bIsOpen)
    {
        if (door == null || !door.leftSideDoor || !door.rightSideDoor)
        {
            return true;
        }

        Vector3 leftTarget;
        Vector3 rightTarget;
        if (!bIsOpen)
        {
            leftTarget = door.leftSideDoorClosedPosition;
            rightTarget = door.rightSideDoorClosedPosition;
        }
        else
        {
            leftTarget = door.leftSideDoorClosedPosition + Vector3.forward * 1.5f;
            rightTarget = door.rightSideDoorClosedPosition - Vector3.forward * 1.5f;
        }

        Vector3 leftPosition = door.leftSideDoor.localPosition;
        Vector3 rightPosition = door.rightSideDoor.localPosition;
        Vector3 newLeftPosition = Vector3.MoveTowards(leftPosition, leftTarget, Time.fixedDeltaTime * ElevatorDoorSpeed);
        Vector3 newRightPosition = Vector3.MoveTowards(rightPosition, rightTarget, Time.fixedDeltaTime * ElevatorDoorSpeed);
        door.leftSideDoor.localPosition = newLeftPosition;
        door.rightSideDoor.localPosition = newRightPosition;
        // Distances use the positions from before this step's move, so arrival is reported one
        // step after the panels come within 0.05.
        float leftDistance = Vector3.Distance(leftPosition, leftTarget);
        float rightDistance = Vector3.Distance(rightPosition, rightTarget);
        bool bLeftArrived = leftDistance <= 0.05f;
        bool bRightArrived = rightDistance <= 0.05f;
        return bLeftArrived && bRightArrived;
    }

    /// <summary>
    /// Starts a trip by closing doors first; the lift only moves once ServerSimulateDoors sees them
    /// shut. Indices at or past the end, floors without a transform and floors whose predicate is
    /// false are ignored. Requesting the current floor closes the doors, arrives at once and
    /// reopens them.
    /// </summary>
    public void GoToFloor(int floor)
    {
        if (floor >= elevatorFloors.Length)
        {
            return;
        }

        ElevatorFloor elevatorFloor = elevatorFloors[floor];
        if (elevatorFloor.floorTransform)
        {
            if (elevatorFloor.canReachedPredicate == null || elevatorFloor.canReachedPredicate.IsTrue())
            {
                targetFloor = elevatorFloor;
                targetFloorIndex = floor;
                SetMoving(bMoving: true);
                bDoorsInMotion = true;
                bCloseElevatorDoors = true;
                bCloseCurrentFloorDoors = true;
            }
        }
    }

    /// <summary>
    /// Re-announces the current floor: replays the arrival sound and callback locally and, on the
    /// server, resends the reached-floor RPC.
    /// </summary>
    public void Refresh()
    {
        ReachedFloor(currentFloorIndex);
    }

    public void NextFloor()
    {
        NextFloor_Loop();
    }

    public void NextFloor_Loop()
    {
        NextFloor_Internal();
    }

    public void NextFloor_NoLoop()
    {
        NextFloor_Internal(1, bLoop: false);
    }

    private void NextFloor_Internal(int offset = 1, bool bLoop = true)
    {
        // With looping, stepping past the last floor wraps round to floor 0 and on; without
        // looping, it stops at the end.
        int floorIndex = ((!bLoop) ? (currentFloorIndex + offset) : ((currentFloorIndex + offset) % elevatorFloors.Length));
        // Example with 3 floors at index 2: looping gives (2+1)%3 = 0, while non-looping gives 3
        // and returns here without moving.
        if (floorIndex >= elevatorFloors.Length)
        {
            return;
        }

        // Each unreachable floor retries with offset+1, and this cap stops the recursion when no
        // floor qualifies. When looping, an offset equal to the floor count lands back on the
        // current floor, which GoToFloor accepts.
        if (offset >= 100)
        {
            Debug.LogWarning("There is no floor to go to");
            return;
        }

        ElevatorFloor elevatorFloor = elevatorFloors[floorIndex];
        if (elevatorFloor.floorTransform && (elevatorFloor.canReachedPredicate == null || elevatorFloor.canReachedPredicate.IsTrue()))
        {
            GoToFloor(floorIndex);
        }
        else
        {
            NextFloor_Internal(offset + 1, bLoop);
        }
    }

    public void PreviousFloor_Loop()
    {
        PreviousFloor_Internal();
    }

    public void PreviousFloor_NoLoop()
    {
        PreviousFloor_Internal(1, bLoop: false);
    }

    public void PreviousFloor(bool bLoop = true)
    {
        PreviousFloor_Internal(1, bLoop);
    }

    private void PreviousFloor_Internal(int offset = 1, bool bLoop = true)
    {
        // Adding Length before the second modulo turns C#'s negative remainder positive: from
        // floor 0 with 3 floors, (-1 % 3 + 3) % 3 = 2.
        int floorIndex = ((!bLoop) ? (currentFloorIndex - offset) : (((currentFloorIndex - offset) % elevatorFloors.Length + elevatorFloors.Length) % elevatorFloors.Length));
        if (floorIndex < 0)
        {
            return;
        }

        if (offset >= 100)
        {
            Debug.LogWarning("There is no floor to go to");
            return;
        }

        ElevatorFloor elevatorFloor = elevatorFloors[floorIndex];
        if (elevatorFloor.floorTransform && (elevatorFloor.canReachedPredicate == null || elevatorFloor.canReachedPredicate.IsTrue()))
        {
            GoToFloor(floorIndex);
        }
        else
        {
            PreviousFloor_Internal(offset + 1, bLoop);
        }
    }

    /// <summary>
    /// Stops the moving loop immediately so it does not outlive the elevator, then frees the FMOD
    /// instance.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (movingEvent.isValid())
        {
            movingEvent.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            movingEvent.release();
            movingEvent.clearHandle();
        }
    }

    /// <summary>
    /// Runs on server and clients. True starts a sound attached to the lift; false triggers the
    /// event's cue so it can play its ending, then releases the handle. Calls with an unchanged
    /// value return early, so the RPC and onMovingChanged fire only on real changes.
    /// </summary>
    private void SetMoving(bool bMoving)
    {
        if (this.bMoving == bMoving)
        {
            return;
        }

        this.bMoving = bMoving;
        bool bSoundChanged = false;
        if (bMoving)
        {
            if (!movingEvent.isValid())
            {
                movingEvent = RuntimeManager.CreateInstance(movingSound);
                RuntimeManager.AttachInstanceToGameObject(movingEvent, liftRigidbody.transform, liftRigidbody);
                movingEvent.start();
                bSoundChanged = true;
            }
        }
        else if (movingEvent.isValid())
        {
            movingEvent.triggerCue();
            movingEvent.release();
            movingEvent.clearHandle();
            bSoundChanged = true;
        }

        if (networkObject != null && networkObject.IsServer() && bSoundChanged)
        {
            networkObject.SendRPC(RPC_CLIENT_MOVING, bBuffered: true, RPCRecievers.ServerOnly_TargetedClients, bMoving);
        }

        onMovingChanged?.Invoke(bMoving);
    }

    private void ReachedFloor(int floorNum)
    {
        ReachedFloor_Internal(floorNum);
        if (networkObject != null && networkObject.IsServer())
        {
            // The floor goes out as one byte, so indices above 255 would wrap.
            networkObject.SendRPC(RPC_CLIENT_REACHED_FLOOR, bBuffered: true, RPCRecievers.ServerOnly_TargetedClients, (byte)floorNum);
        }
    }

    private void ReachedFloor_Internal(int floorNum)
    {
        currentFloorIndex = floorNum;
        // The ding is held back while the moving sound instance is still live.
        if (!movingEvent.isValid() && reachedSound != null && reachedSound.Length > 0)
        {
            RuntimeManager.PlayOneShotAttached(reachedSound, liftRigidbody.gameObject);
        }

        onReachedFloor?.Invoke(floorNum);
    }

    /// <summary>
    /// The server already ran ReachedFloor_Internal itself, so it ignores this RPC.
    /// </summary>
    private void ClientReachedFloor(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            ReachedFloor_Internal(reader.ReadByte());
        }
    }

    private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            SetMoving(reader.ReadBoolean());
        }
    }

    public bool IsMoving()
    {
        return bMoving;
    }

    /// <summary>
    /// Checks bounds and the predicate but not floorTransform, so it can report true for a floor
    /// GoToFloor would ignore.
    /// </summary>
    public bool CanReachFloor(int floorNum)
    {
        return floorNum >= 0 && elevatorFloors.Length > floorNum && (elevatorFloors[floorNum].canReachedPredicate == null || elevatorFloors[floorNum].canReachedPredicate.IsTrue());
    }

    public int GetCurrentFloorNum()
    {
        return currentFloorIndex;
    }

    /// <summary>
    /// The elevator never accepts grabs: both hooks are empty and IsGrabable returns false.
    /// </summary>
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public bool IsGrabable()
    {
        return false;
    }

    /// <summary>
    /// Editor helper drawing a unit cube half a unit above each floor's transform while selected.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (elevatorFloors == null)
        {
            return;
        }

        Gizmos.color = Color.blue;
        for (int i = 0; i < elevatorFloors.Length; i++)
        {
            ElevatorFloor elevatorFloor = elevatorFloors[i];
            if (elevatorFloor.floorTransform)
            {
                Gizmos.DrawCube(elevatorFloor.floorTransform.position + Vector3.up * 0.5f, Vector3.one);
            }
        }
    }
}
