/*
 * Drives a kinematic train along a chain of TrainTrackNode objects on the server and syncs its
 * speed to clients. Start builds an ordered list of parts, locomotive first and then each cart. It
 * places each rigidbody on a nearby node and chains each cart's connector behind the one before
 * it; AddCart and RemoveCart rebuild this list. Each server physics step adds the driver's
 * acceleration to a signed speed, then moves every part toward its next or previous node,
 * advancing a part's node once it reaches or passes it. About every 0.1 s the server sends speed
 * divided by movementSpeed; clients scale it back, fire onCurrentSpeedUpdated and spin the wheels
 * from it.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

/// <summary>
/// One rigidbody moving along the track, with the node it last reached and a track position that is
/// advanced independently of physics.
/// </summary>
[Serializable]
public class TrainPart
{
    public Rigidbody rigidbody;
    public TrainTrackNode currentNode;
    public PlayerTrainConnector connector;
    /// <summary>
    /// Point on the track line; SimulatePartMovement advances this first, then moves the rigidbody
    /// to it.
    /// </summary>
    public Vector3 currentTrackPosition;
    
    public TrainPart(PlayerTrainConnector connector, Rigidbody rigidbody, TrainTrackNode currentNode)
    {
        this.connector = connector;
        this.rigidbody = rigidbody;
        this.currentNode = currentNode;

        if (rigidbody)
        {
            currentTrackPosition = rigidbody.transform.position;
            // Made kinematic so the part follows MovePosition and MoveRotation instead of physics
            // forces.
            rigidbody.isKinematic = true;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
        }
    }

    public bool IsAtCurrentNode()
    {
        if (!rigidbody || !currentNode)
        {
            return false;
        }
        
        return currentNode.IsApproximatelyThere(rigidbody.position);
    }
}

internal struct TrainVehicleUpdate : IHawkMessage
{
    /// <summary>
    /// Speed as a fraction of movementSpeed, so the compressed input encoding can carry it; e.g. a
    /// speed of 10 out of 20 is sent as 0.5.
    /// </summary>
    public float currentSpeedInput;
    
    public void Deserialize(HawkNetReader reader)
    {
        currentSpeedInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(currentSpeedInput);
    }
}

public class PlayerTrainMovement : PlayerVehicleLandMovement
{
    /// <summary>
    /// Seconds between speed broadcasts from the server.
    /// </summary>
    private const float UpdateVehicleInfoInterval = 0.1f;
    /// <summary>
    /// Degrees of wheel spin per unit of speed per second.
    /// </summary>
    private const float AxlesSpeedMul = 10f;

    public Action<float> onCurrentSpeedUpdated;

    private byte RPC_CLIENT_VEHICLE_INFO_UPDATE;

    [SerializeField] private float movementSpeed = 20f;
    [SerializeField] private float acclerationSpeed = 0.1f;
    [SerializeField] private Transform[] wheelAxles;
    [SerializeField] private List<PlayerTrainCart> trainCarts;
    [SerializeField] private TrainTrackNode overrideStartNode;

    private List<TrainPart> trainParts = new List<TrainPart>();
    private List<Transform> wheels = new List<Transform>();

    private PlayerTrain playerTrain;
    private PlayerTrainInput playerTrainInput;
    private PlayerTrainConnector trainConnector;

    /// <summary>
    /// Signed: zero or more heads toward next nodes, negative toward previous nodes; kept within
    /// plus or minus movementSpeed.
    /// </summary>
    private float currentSpeed;

    //---------------------------------------------------
    // Client Sync

    private TrainVehicleUpdate vehicleInfoUpdate;
    /// <summary>
    /// Time.time of the last speed broadcast.
    /// </summary>
    private float time;

    /// <summary>
    /// Delegates are cached once in NetworkStart, so each send and receive reuses the same
    /// instance.
    /// </summary>
    private OnThreadSerialized sendVehicleInfoUpdate;
    private OnThreadDeserialized deserializeVehicleUpdateCallback;
    /// <summary>
    /// Speed last reported through onCurrentSpeedUpdated, so the event fires only on a change.
    /// </summary>
    private float previousSpeed;

    protected override void Awake()
    {
        base.Awake();

        playerTrain = GetComponent<PlayerTrain>();
        playerTrainInput = GetComponent<PlayerTrainInput>();
        trainConnector = GetComponent<PlayerTrainConnector>();

        // crucial that we set as kinimatic so train doesn't... get crazy
        if (rigidbody)
        {
            rigidbody.isKinematic = true;
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_VEHICLE_INFO_UPDATE = networkObject.RegisterRPC(ClientVehicleInfoUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        sendVehicleInfoUpdate = ThreadSendVehicleInfoUpdate;
        deserializeVehicleUpdateCallback = DeserializeVehicleInfoUpdate;
    }

    protected override void Start()
    {
        base.Start();

        InitalizeTrain();
    }

    private void InitalizeTrain()
    {
        if (!trainConnector)
        {
            return;
        }

        TrainTrackNode startingNode = null;

        // On a rebuild the locomotive keeps the node it already reached, so adding or removing a
        // cart doesn't snap it to a nearer node; only the first build falls back to
        // overrideStartNode or the closest node.
        if (trainParts.Count > 0)
        {
            startingNode = trainParts[0].currentNode;
        }
        
        if (!startingNode)
        {
            if (overrideStartNode)
            {
                startingNode = overrideStartNode;   
            }
            else
            {
                startingNode = FindClosestTrainNode(rigidbody);   
            }
        }

        if (startingNode)
        {
            startingNode.PlaceRigidbodyOnNode(rigidbody);
        }

        // Both lists are rebuilt from scratch each time, so calling this again doesn't duplicate
        // parts or wheels.
        trainParts.Clear();
        wheels.Clear();

        wheels.AddRange(wheelAxles);

        // first train part is us
        TrainPart firstTrainPart = new TrainPart(trainConnector, rigidbody, startingNode);
        trainParts.Add(firstTrainPart);

        // Each cart is connected behind the previous part's connector, forming a chain from the
        // locomotive backward in trainCarts order.
        PlayerTrainConnector previousConnector = trainConnector;

        foreach (PlayerTrainCart trainCart in trainCarts)
        {
            if (trainCart)
            {
                wheels.AddRange(trainCart.GetWheelAxles());

                // Each cart looks for its own closest node and falls back to the locomotive's
                // start node when none lies within reach.
                TrainTrackNode trainCartStartingNode = FindClosestTrainNode(trainCart.GetRigidbody());
                
                if (!trainCartStartingNode)
                {
                    trainCartStartingNode = startingNode;
                }
                
                if (trainCartStartingNode)
                {
                    trainCartStartingNode.PlaceRigidbodyOnNode(trainCart.GetRigidbody());
                }

                trainCart.ConnectBehindConnector(previousConnector);

                previousConnector = trainCart.GetTrainConnector();

                TrainPart trainPart = new TrainPart(trainCart.GetTrainConnector(), trainCart.GetRigidbody(), trainCartStartingNode);
                trainParts.Add(trainPart);
            }
        }
    }

    /// <summary>
    /// Rebuilds the whole part chain, re-placing every cart on a node.
    /// </summary>
    public void AddCart(PlayerTrainCart trainCart)
    {
        trainCarts.Add(trainCart);

        InitalizeTrain();
    }

    public void RemoveCart(PlayerTrainCart trainCart)
    {
        trainCarts.Remove(trainCart);

        InitalizeTrain();
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }
        
        if (networkObject.IsServer())
        {
            // Driver input applies only while a driver is seated; trailers are still simulated
            // every server step, so the train keeps moving at its current speed without one.
            if (!(playerTrain is null) &&
                !(playerTrain.GetDriverPlayerController() is null) &&
                !(playerTrainInput is null))
            {
                // simulate the front part which is is, by extending off player input
                SimulateInput(playerTrainInput.GetLatestInput());
            }

            SimulateTrailers();
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();
        
        SimulateWheels();

        if (networkObject.IsServer())
        {
            UpdateVehicleInfo();
        }
    }

    //---------------------------------------------------
    // Server Send
    private void UpdateVehicleInfo()
    {
        // With the 0.1 s interval this gives about ten sends per second, regardless of frame rate.
        if (Time.time - time >= UpdateVehicleInfoInterval)
        {
            time = Time.time;

            ServerSendVehicleInfo();
        }
    }

    //---------------------------------------------------
    // Simulation

    public void SimulateInput(TrainInput input)
    {
        if (playerTrain)
        {
            playerTrain.Horn(input.bHorn);
        }

        SimulateMovement(input);
    }

    public void SimulateMovement(TrainInput input)
    {
        // Speed changes by acceleration times acclerationSpeed per call; with the default 0.1, an
        // acceleration of 1 takes 200 calls to go from 0 to 20.
        currentSpeed += input.acceleration * acclerationSpeed;
        currentSpeed = Mathf.Clamp(currentSpeed, -movementSpeed, movementSpeed);

        // Fires only when speed actually changed, so sounds aren't updated every step while it
        // holds steady.
        if (!Mathf.Approximately(previousSpeed, currentSpeed))
        {
            previousSpeed = currentSpeed;
            onCurrentSpeedUpdated?.Invoke(currentSpeed);
        }
    }

    private void SimulateTrailers()
    {
        bool canSimulatePartMovement = true;

        PlayerTrainConnector previousConnector = null;
        
        // Parts are visited front to back; once one returns false, for example because it has no
        // goal node at a track end, the parts behind it are not moved this step.
        for (int i = 0; i < trainParts.Count; i++)
        {
            if (canSimulatePartMovement)
            {
                canSimulatePartMovement = SimulatePartMovement(trainParts[i], ref previousConnector);
            }
        }
    }

    private bool SimulatePartMovement(TrainPart part, ref PlayerTrainConnector previousConnector)
    {
        // edge case: if our train has reached the end of the track
        if (part == null ||
            part.rigidbody is null ||
            part.currentNode is null)
        {
            return false;
        }
        
        Rigidbody rigidbody = part.rigidbody;

        // goal for next frame
        TrainTrackNode nextNode = part.currentNode.GetNextNode();
        TrainTrackNode previousNode = part.currentNode.GetPreviousNode();
        TrainTrackNode currentNode = part.currentNode;
        
        // check which direction we are going and which destination we are heading towards
        TrainTrackNode goalNode = currentSpeed >= 0 ? nextNode : previousNode;

        if (!(goalNode is null) &&
            !(currentNode is null))
        {
            Vector3 currentTrackPosition = part.currentTrackPosition;
            PlayerTrainConnector connector = part.connector;
            
            // current positions
            Vector3 currentTrackPos = currentNode.GetPosition();
            Vector3 nextTrackPos = goalNode.GetPosition();
            
            // percent
            Vector3 direction = (nextTrackPos - currentTrackPos).normalized;

            Vector3 directionCurrentSpeed = (goalNode.GetPosition() - currentTrackPosition).normalized;
            // Compares the segment direction with the direction from the part to the goal; it
            // stays near 1 while the part is short of the goal and turns to about -1 once the part
            // has overshot it.
            float dot = Vector3.Dot(direction, directionCurrentSpeed);

            // check if we have reached node
            bool bIsApproxThere = goalNode.IsApproximatelyThere(currentTrackPosition);
            
            // reached destination
            if (bIsApproxThere || dot < 0.9f)
            {
                part.currentNode = goalNode;
                goalNode.OnTrainPartReachedNode(playerTrain, part);

                // readjust since we reached the node
                SimulatePartMovement(part, ref previousConnector);
                
                // update connector
                previousConnector = connector;
                
                return true;
            }

            // frame speed 
            float frameSpeed = Time.fixedDeltaTime * Mathf.Abs(currentSpeed);

            // calculate alpha so we can smooth animate to the goal node
            float alpha = HawkMathUtils.InverseLerp(currentTrackPos, nextTrackPos, part.currentTrackPosition);
            
            // move forward in direction
            part.currentTrackPosition += directionCurrentSpeed * frameSpeed;

            // animate smooth by slerping to the goal between current and goal track node
            Quaternion goalRotation = Quaternion.Slerp(currentNode.GetRotation(), goalNode.GetRotation(), alpha);

            // final movement
            currentTrackPosition = part.currentTrackPosition;
            rigidbody.MoveRotation(goalRotation);
            // Moving kinematic bodies with MovePosition and MoveRotation lets interpolation smooth
            // them between physics steps.
            rigidbody.MovePosition(currentTrackPosition);
            
            // update connector
            previousConnector = connector;
            
            return true;
        }

        // With no goal node in the travel direction, this part stops and so do all the parts
        // behind it.
        return false;
    }

    private void SimulateWheels()
    {
        if (wheelAxles == null)
        {
            return;
        }
        // call once so its efficient
        Quaternion rot = Quaternion.AngleAxis(currentSpeed * Time.deltaTime * AxlesSpeedMul, Vector3.right);

        int wheelsCount = wheels.Count;
        
        // update wheels
        for (int i = 0; i < wheelsCount; i++)
        {
            // Multiplying on the right applies the spin in each wheel's local space.
            wheels[i].rotation *= rot;
        }
    }

    private TrainTrackNode FindClosestTrainNode(Rigidbody rigidbody)
    {
        if (rigidbody is null)
        {
            return null;
        }

        // 5m will do, more stable
        Collider[] colliders = Physics.OverlapSphere(rigidbody.position, 5f);
        TrainTrackNode node = null;
        float closestSqrDistance = float.MaxValue;
        
        // we want a collider container parented under a train track piece that has the train track node child
        Array.Find(colliders, x =>
        {
            TrainTrackPiece trackPiece = x.transform.GetComponentInParent<TrainTrackPiece>();

            if (!(trackPiece is null))
            {
                TrainTrackNode pieceNode = trackPiece.GetComponentInChildren<TrainTrackNode>();

                if (!(pieceNode is null))
                {
                    float sqrDistance = (pieceNode.GetPosition() - rigidbody.position).sqrMagnitude;

                    if (sqrDistance < closestSqrDistance)
                    {
                        closestSqrDistance = sqrDistance;
                        node = pieceNode;
                    }
                }
            }

            return false;
        });

        return node;
    }

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        // Returns false whatever flag is passed in.
        return false;
    }
    
    //---------------------------------------------------
    // Public API
    public TrainTrackNode GetFrontTravelingTrainTrackNode()
    {
        if (trainParts.Count > 0)
        {
            TrainPart firstTrain = trainParts[0];

            if (firstTrain != null &&
                !(firstTrain.currentNode is null))
            {
                TrainTrackNode nextNode = firstTrain.currentNode.GetNextNode();
                TrainTrackNode previousNode = firstTrain.currentNode.GetPreviousNode();

                // Same direction rule as SimulatePartMovement, applied to the front part.
                return currentSpeed >= 0f ? nextNode : previousNode;
            } 
        }

        return null;
    }

    public TrainTrackStationNode GetFrontTravelingTowardsTrackStationNode()
    {
        if (trainParts.Count > 0)
        {
            TrainPart firstTrain = trainParts[0];

            if (firstTrain != null &&
                firstTrain.currentNode != null)
            {
                TrainTrackStationNode nextNode = firstTrain.currentNode.GetNextStationNode();
                TrainTrackStationNode previousNode = firstTrain.currentNode.GetPreviousStationNode();

                return currentSpeed >= 0f ? nextNode : previousNode;
            } 
        }

        return null;
    }

    public float GetCurrentSpeed()
    {
        return currentSpeed;
    }

    public List<PlayerTrainCart> GetTrainCarts()
    {
        return trainCarts;
    }

    //---------------------------------------------------
    // Client Sync
    // don't need events... only current speed really matters

    private void ServerSendVehicleInfo()
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        
        // Normalizes speed to the range -1 to 1 for the compressed encoding; clients multiply it
        // back, so both sides need the same movementSpeed.
        float currentSpeedInput = currentSpeed / movementSpeed;
        vehicleInfoUpdate.currentSpeedInput = currentSpeedInput;
        
        // Serializes through SerializeThread, which hands the bytes to
        // ThreadSendVehicleInfoUpdate.
        vehicleInfoUpdate.SerializeThread(sendVehicleInfoUpdate, true);
    }

    private void ThreadSendVehicleInfoUpdate(ArraySegment<byte> x)
    {
        // Sent unreliably because a newer speed follows within about 0.1 s.
        networkObject.SendRPCUnreliable(RPC_CLIENT_VEHICLE_INFO_UPDATE, RPCRecievers.ToAll, x);
    }

    private void ClientVehicleInfoUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        byte[] bytes = reader.ReadBytesAndSize();

        bytes.DeserializeThread(vehicleInfoUpdate, deserializeVehicleUpdateCallback, true);
    }

    private void DeserializeVehicleInfoUpdate(IHawkMessage x)
    {
        vehicleInfoUpdate = (TrainVehicleUpdate) x;

        // set latest gained input
        currentSpeed = vehicleInfoUpdate.currentSpeedInput * movementSpeed;
        onCurrentSpeedUpdated?.Invoke(currentSpeed);
    }
}
