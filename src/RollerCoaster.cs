/*
 * Runs a networked roller coaster whose carts follow a chain of track nodes and play a looping
 * sound. On the server, RollerCoasterCarts waits until a cart has had a driver for RideWaitTime
 * seconds. Each FixedUpdate after that moves every kinematic cart rigidbody toward its current
 * node, switching to the next node on arrival, until the first cart is back at the ride's start
 * node. Whenever the moving flag changes, the server broadcasts a RollerCoasterUpdate. The synced
 * bMoving value and the first cart's pitch then feed RollerCoasterCartsSound's parameters every
 * tick. Cart parts are built in Awake, so the sound component's Start can read them.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// One-bool message that says whether the ride is moving; Serialize and Deserialize must write and
/// read the same fields in the same order.
/// </summary>
internal struct RollerCoasterUpdate : IHawkMessage
{
    public bool bMoving;
    public void Deserialize(HawkNetReader reader)
    {
        bMoving = reader.ReadBoolean();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(bMoving);
    }
}

/// <summary>
/// Tracking state for one cart: the rigidbody being moved, the node it heads toward, and the node
/// it last passed. The last two give the segment direction used to detect that the cart has
/// overshot its node.
/// </summary>
public class RollerCoasterCartPart
{
    public Rigidbody rigidbody;
    public RollerCoasterNode currentNode;
    public RollerCoasterNode previousNode;
    
    public ActionEnterExitInteract actionEnter;

    public RollerCoasterCartPart(Rigidbody rigidbody, RollerCoasterNode currentNode, RollerCoasterNode previousNode, ActionEnterExitInteract actionEnter)
    {
        this.rigidbody = rigidbody;
        this.currentNode = currentNode;
        this.previousNode = previousNode;

        this.actionEnter = actionEnter;

        // Made kinematic so that only MovePosition and MoveRotation from the simulation move the
        // cart, with interpolation smoothing the fixed-step motion between rendered frames.
        rigidbody.isKinematic = true;
        rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
    }

    /// <summary>
    /// False when the rigidbody or the node is missing or destroyed; otherwise true when the cart
    /// is within the node's 0.5 unit reach.
    /// </summary>
    public bool IsAtCurrentNode()
    {
        if (!rigidbody || !currentNode)
        {
            return false;
        }

        return currentNode.IsApproximatelyThere(rigidbody.position);
    }

    public bool HasDriver()
    {
        return actionEnter.GetDriverController();
    }
}

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkTransformSync))]
[RequireComponent(typeof(ToolChunkSorter))]
[RequireComponent(typeof(RollerCoasterCartsSound))]
public class RollerCoasterCarts : HawkNetworkBehaviour
{
    /// <summary>
    /// Seconds a driver must stay seated, counted from the last tick with no drivers, before the
    /// server starts the ride.
    /// </summary>
    private const float RideWaitTime = 1.5f;
    
    private byte RPC_CLIENT_ROLLER_COASTER_UPDATE;
    
    [SerializeField] private Rigidbody[] cartRigidbodies = default;

    private bool bRideMoving = false;
    private RollerCoasterCartPart[] cartParts = default;

    // Wait
    private float currentTime = default;

    /// <summary>
    /// Smoothed speed in units per second, zeroed each time the ride returns to the start.
    /// </summary>
    private float currentSpeed = default;

    private RollerCoasterRide ride = default;
    private RollerCoasterNode startNode = default;

    private RollerCoasterCartsSound coasterSound;
    /// <summary>
    /// The server writes this directly and clients overwrite it from the RPC; both read bMoving to
    /// drive the sound.
    /// </summary>
    private RollerCoasterUpdate coasterUpdate;

    protected override void Awake()
    {
        base.Awake();

        coasterSound = GetComponent<RollerCoasterCartsSound>();

        // Sized to the rigidbody list even if no ride or start node is found below. In that case
        // every entry stays null, and the null checks elsewhere skip them.
        cartParts = new RollerCoasterCartPart[cartRigidbodies.Length];

        // The ride is found by proximity: the first collider within 5 units that yields a
        // RollerCoasterRide wins.
        Collider[] overlapColliders = Physics.OverlapSphere(transform.position, 5.0f);
        foreach (Collider col in overlapColliders)
        {
            ride = col.GetComponentElseParent<RollerCoasterRide>();
            if (ride)
            {
                break;
            }
        }

        if (ride)
        {
            startNode = ride.GetStartNode();
            if (startNode)
            {
                for (int i = 0; i < cartRigidbodies.Length; i++)
                {
                    // Every cart starts with both current and previous node set to the start node,
                    // so the first step has no segment yet and accepts the direction to the node
                    // as it is.
                    cartParts[i] = new RollerCoasterCartPart(
                        cartRigidbodies[i],
                        startNode, startNode,
                        cartRigidbodies[i].gameObject.GetComponent<ActionEnterExitInteract>()
                    );
                }
            }
        }

        // Seeds the driver wait timer.
        currentTime = Time.time;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ROLLER_COASTER_UPDATE = networkObject.RegisterRPC(ClientRollerCoasterUpdate);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }
        
        if (networkObject.IsServer())
        {
            if (bRideMoving)
            {
                SimulateRide();
            }
            else
            {
                // currentTime is refreshed on every tick with no drivers, so the wait counts from
                // the last empty tick. For example, if a driver sits down at 10.0 s and stays, the
                // ride starts on the first tick at or after 11.5 s. If the driver leaves before
                // then, the wait starts over.
                if (HasDrivers())
                {
                    if (Time.time - currentTime >= RideWaitTime)
                    {
                        bRideMoving = true;
                    }
                }
                else
                {
                    currentTime = Time.time;
                }
            }
            
            // Called on every server tick but only sends when the flag has changed.
            ServerSendCoasterUpdate();
        }

        // Runs on server and clients alike and uses the synced flag rather than bRideMoving, so
        // every machine drives the sound from the same value.
        if (coasterSound)
        {
            if (cartParts.Length > 0 && cartParts[0] != null)
            {
                coasterSound.SetMoving(coasterUpdate.bMoving, cartParts[0].rigidbody);
            }
        }
    }

    private void ServerSendCoasterUpdate()
    {
        // Broadcasts to all receivers only on transitions, so a steady state produces no traffic.
        if (coasterUpdate.bMoving != bRideMoving)
        {
            coasterUpdate.bMoving = bRideMoving;
            networkObject.SendRPC(RPC_CLIENT_ROLLER_COASTER_UPDATE, true, RPCRecievers.All, coasterUpdate.SerializeNonAlloc());
        }
    }

    private void SimulateRide()
    {
        if (!bRideMoving || cartParts.Length <= 0)
        {
            return;
        }

        if (cartRigidbodies.Length <= 0)
        {
            return;
        }

        RollerCoasterCartPart firstPart = cartParts[0];

        // The return check runs before the step. On the tick the first cart reaches the start, the
        // ride is flagged stopped and its speed zeroed, but the carts still move by this tick's
        // step, which eases up again from zero speed.
        if (IsFirstCartAtStartNode())
        {
            currentTime = Time.time;
            bRideMoving = false;
            currentSpeed = 0.0f;
        }

        if (firstPart != null)
        {
            // Speed eases toward the first cart's node speed by a fraction fixedDeltaTime of the
            // gap each tick. With a 0.02 s step, easing from 0 toward 10 gives 0.2, then 0.396.
            // All carts share the same step distance, which keeps their spacing.
            currentSpeed = Mathf.Lerp(currentSpeed, firstPart.currentNode.GetSpeed(), Time.fixedDeltaTime);
            float stepSize = currentSpeed * Time.fixedDeltaTime;

            foreach (RollerCoasterCartPart part in cartParts)
            {
                SimulateRollerCoasterCartPart(part, stepSize);
            }
        }
    }

    /// <summary>
    /// Advances one cart by step units. If the cart is within reach of its node, or has passed it,
    /// it switches to the next node and tries again. Passing shows up when the direction to the
    /// node differs from the previous-to-current segment by more than about 25.8 degrees, where the
    /// dot product drops below 0.9. The recursion ends when a node lies ahead, or when the chain
    /// has no next node, in which case the cart stays put.
    /// </summary>
    private void SimulateRollerCoasterCartPart(RollerCoasterCartPart part, float step)
    {
        if (!part.currentNode || !part.rigidbody)
        {
            return;
        }

        Vector3 travelDirection = (part.currentNode.transform.position - part.rigidbody.position).normalized;
        Vector3 nodeDirection = travelDirection;

        if (part.currentNode != part.previousNode)
        {
            nodeDirection = (part.currentNode.transform.position - part.previousNode.transform.position).normalized;
        }

        if (part.IsAtCurrentNode() || Vector3.Dot(nodeDirection, travelDirection) < 0.9f)
        {
            part.previousNode = part.currentNode;
            part.currentNode = part.currentNode.GetNextNode();
            SimulateRollerCoasterCartPart(part, step);
        }
        else
        {
            if (part.currentNode)
            {
                part.rigidbody.MovePosition(part.rigidbody.position + travelDirection * step);
                // The step distance doubles as the slerp fraction, so a 0.2 unit step turns the
                // cart 20% of the way toward the node's rotation, and a step of 1 or more snaps to
                // it.
                part.rigidbody.MoveRotation(Quaternion.Slerp(part.rigidbody.rotation, part.currentNode.transform.rotation, step));
            }
        }
    }

    private bool IsFirstCartAtStartNode()
    {
        // An empty cart list counts as being at the start.
        if (cartParts.Length <= 0)
        {
            return true;
        }

        RollerCoasterCartPart firstPart = cartParts[0];
        // Requires both that the start node is the current target and that the cart is within 0.5
        // units of it, so passing close to the start while heading for another node does not end
        // the ride.
        return firstPart != null && startNode != null && firstPart.currentNode == startNode && startNode.IsApproximatelyThere(firstPart.rigidbody.position);
    }

    private void ClientRollerCoasterUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replaces the local copy with the server's payload; nothing is sent back.
        coasterUpdate = coasterUpdate.Deserialize(reader.ReadBytesAndSize());
    }

    public RollerCoasterCartPart[] GetCartParts()
    {
        return cartParts;
    }

    /// <summary>
    /// True as soon as any built cart part reports a driver; null parts, left when no ride was
    /// found, are skipped.
    /// </summary>
    public bool HasDrivers()
    {
        if (cartParts != null)
        {
            foreach (RollerCoasterCartPart part in cartParts)
            {
                if (part != null)
                {
                    if (part.HasDriver())
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }
}

/// <summary>
/// Plays one FMOD event instance per cart, each attached to its cart's rigidbody, and sets the same
/// parameters on all of them.
/// </summary>
public class RollerCoasterCartsSound : MonoBehaviour
{
    [SerializeField, EventRef] private string rollercoasterSound = "event:/Objects/Objects_Rollercoaster";
    
    private RollerCoasterCarts coasterCarts;

    private PARAMETER_ID rollercoasterSound_VehicleSpeed;
    private PARAMETER_ID rollercoasterSound_AxisX;

    private List<EventInstance> eventInstances = new List<EventInstance>();

    /// <summary>
    /// Parameter IDs are looked up once by name so SetMoving can set them by ID each tick. This
    /// runs in Start, after RollerCoasterCarts.Awake has built the cart parts.
    /// </summary>
    void Start()
    {
        PARAMETER_DESCRIPTION parameterDescription;
        EventDescription eventDescription = RuntimeManager.GetEventDescription(rollercoasterSound);
        eventDescription.getParameterDescriptionByName("AxisX", out parameterDescription);
        rollercoasterSound_AxisX = parameterDescription.id;

        eventDescription.getParameterDescriptionByName("VehicleSpeed", out parameterDescription);
        rollercoasterSound_VehicleSpeed = parameterDescription.id;

        coasterCarts = GetComponent<RollerCoasterCarts>();
        if (coasterCarts)
        {
            RollerCoasterCartPart[] parts = coasterCarts.GetCartParts();

            int max = parts.Length >= 1 ? parts.Length : 1;
            for (int i = 0; i < max; i++)
            {
                RollerCoasterCartPart part = parts[i];
                // Null parts, left when no ride was found, get no sound.
                if (part != null && part.rigidbody)
                {
                    EventInstance partInstance = RuntimeManager.CreateInstance(rollercoasterSound);
                    if (partInstance.isValid())
                    {
                        RuntimeManager.AttachInstanceToGameObject(partInstance, part.rigidbody.transform, part.rigidbody);
                        partInstance.start();
                        eventInstances.Add(partInstance);
                    }
                }
            }
        }
    }

    public void SetMoving(bool bMoving, Rigidbody first)
    {
        // VehicleSpeed is 1 while moving and 0 when stopped, not the actual speed.
        float VehicleSpeed = Convert.ToInt32(bMoving);
        // DeltaAngle maps the first cart's pitch into -180..180, so an euler x of 350 becomes -10
        // and 20 stays 20.
        float AxisX = Mathf.DeltaAngle(0, first.rotation.eulerAngles.x);
        
        foreach(EventInstance instance in eventInstances)
        {
            instance.setParameterByID(rollercoasterSound_VehicleSpeed, VehicleSpeed);
            instance.setParameterByID(rollercoasterSound_AxisX, AxisX);
        }
    }
    
    /// <summary>
    /// Stops each instance with a fade-out and releases it so FMOD can free it when the carts are
    /// destroyed.
    /// </summary>
    private void OnDestroy()
    {
        foreach (EventInstance instance in eventInstances)
        {
            instance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            instance.release();
        }
    }
}
