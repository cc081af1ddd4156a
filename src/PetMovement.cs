/*
 * Moves a networked pet after its owner's character each frame. When the owner is far away, the
 * pet walks a queue of breadcrumb positions; once the owner stops, it wanders to a random idle
 * point near the owner's feet. Awake hooks the Pet's network-start, RPC-registration and
 * owner-change callbacks, and Update does nothing until NetworkStart has stored the network
 * object. GetMoveTowardsPlayer refreshes the target, raycasts the ground under the pet and under
 * the target, chooses node following or idling, and applies simple gravity; ApplyPosition then
 * writes the result and drives rotation, animation speed and PetSound. The server owns the
 * following state and the idle points and replicates them by RPC, while flourish requests travel
 * from client to host and from host to clients, and wait for the pet to land.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PetMovement : MonoBehaviour
{
    [SerializeField]
    bool bUseGravity = true;
    [SerializeField]
    float animSpeedMul = 1;

    /// <summary>
    /// Cap on the per-frame speed passed to rotation, animation and sound.
    /// </summary>
    const float MaxSpeedParm = 10;
    /// <summary>
    /// Beyond this distance from the target, the target's position is queued as a follow node.
    /// </summary>
    const float PlayerDistance_Max = 3.5f;
    /// <summary>
    /// At or inside this distance, the move speed multiplier drops to its floor.
    /// </summary>
    const float PlayerDistance_Min = 1;
    const float MovementSpeed = 5;
    const float RotateTowards = 200;
    const float IdleSpeed = 2;
    const float NextIdleMin = 3;
    const float NextIdleMax = 5;
    const float PlayerDistance_IdleMin = 1.0f;
    const float PlayerDistance_IdleMax = 2.5f;
    const float TimeTillIdle = 1;
    const float DistanceBetweenLastNode = 0.5f;
    /// <summary>
    /// Above this many queued nodes the pet speeds up; the surplus is clamped to NodeSpeedMulMax.
    /// </summary>
    const int NodeSpeedMulMin = 10;
    const int NodeSpeedMulMax = 30;
    /// <summary>
    /// At this many queued nodes, or at 100 units from the target, the pet snaps to the node
    /// instead of walking.
    /// </summary>
    const int NodeTeleport = 40;
    const float PhysicsSimDoorInterval = 0.1f;
    const float PetRadius = 0.5f;
    const float DoorOpenForce = 10;

    const float MaxJump = 3;

    const float UpdateTargetInterval = 0.05f;

    public System.Action<bool> onAnimationState_SetFlourishing;

    public System.Action<bool> onPetFollowingChanged;

    byte RPC_CLIENT_SET_PET_FOLLOWING;
    byte RPC_CLIENT_SET_IDLE_POSITION;
    byte RPC_CLIENT_TRIGGER_FLOURISH;
    byte RPC_SERVER_REQUEST_TRIGGER_FLOURISH;

    [SerializeField]
    Transform heightAnchor;

    [SerializeField]
    BaseParticle flourishParticle;

    protected Pet pet;
    protected PetSound petSound;

    protected PlayerController petOwner;
    protected PlayerCharacter ownerCharacter;
    protected HawkNetworkObject networkObject;

    LayerMask groundMask;
    LayerMask targetGroundMask;

    Quaternion targetRotation;

    /// <summary>
    /// Breadcrumb trail of target positions, enqueued at least DistanceBetweenLastNode apart and
    /// consumed front first.
    /// </summary>
    Queue<Vector3> followNodes = new Queue<Vector3>();

    Vector3 idlePosition;
    float idleTime;
    float idleTimeEnd;
    /// <summary>
    /// True makes IdleUpdate choose a fresh idle point on its next call; it is set whenever the pet
    /// moves along nodes.
    /// </summary>
    bool bNextIdlePosition = true;

    /// <summary>
    /// Time of the last node movement; idling may begin TimeTillIdle seconds later.
    /// </summary>
    float lastPlayerMoveTime;

    Vector3 heightAnchorDefault;

    Vector3 lastQueuedNode;

    /// <summary>
    /// Direction of the most recent movement, used to push doors.
    /// </summary>
    Vector3 lastDirection;

    Vector3 target;

    /// <summary>
    /// Position applied on the previous frame; ApplyPosition derives speed from the difference.
    /// </summary>
    Vector3 previousPosition;

    float updateTargetTime;

    float physicsSimTime;
    int physicsSimLayerMask;
    /// <summary>
    /// Fixed buffer for OverlapSphereNonAlloc, so at most three overlapping colliders are examined
    /// per check.
    /// </summary>
    Collider[] physicsSimBuffer = new Collider[3];
    int physicsSimCount;

    Animator animator;
    static int Animator_Speed_ID = Animator.StringToHash("Speed");
    static int Animator_Resting_ID = Animator.StringToHash("bResting");
    static int Animator_Flourish = Animator.StringToHash("tFlourish");
    float animationMovementSpeed;

    bool bPetFollowing;
    bool bPetFlourishing;

    bool bIsGrounded = true;
    /// <summary>
    /// Set when a flourish is requested while airborne; SetIsGrounded replays the flourish on
    /// landing.
    /// </summary>
    bool bAwaitingFlourishing;

    protected virtual void Awake()
    {
        pet = GetComponent<Pet>();
        petSound = GetComponent<PetSound>();

        if (pet)
        {
            // Network setup arrives through the Pet's callbacks, so Update stays inert until
            // NetworkStart runs.
            pet.networkStart.AddCallback(NetworkStart);
            pet.registerRPCs.AddCallback(RegisterRPCs);
            pet.onPetOwnerChanged += new Pet.PetOwnerDelegate(OnPetOwnerChanged);
        }

        if (heightAnchor)
        {
            heightAnchorDefault = heightAnchor.transform.localPosition;
        }

        physicsSimLayerMask = LayerMask.GetMask("DynamicObject", "World");
        groundMask = ~LayerMask.GetMask("Ragdoll", "Audio", "Tunnel");
        // The target's ground ray also ignores the Vehicle layer, so vehicle colliders are not
        // taken as ground under the target, while the pet's own ray can still hit them.
        targetGroundMask = ~LayerMask.GetMask("Ragdoll", "Vehicle", "Audio", "Tunnel");

        targetRotation = transform.rotation;

        animator = GetComponentInChildren<Animator>();

        bPetFollowing = true;
    }

    protected virtual void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_PET_FOLLOWING = networkObject.RegisterRPC(ClientSetPetFollowing);
        RPC_CLIENT_SET_IDLE_POSITION = networkObject.RegisterRPC(ClientSetIdlePosition);
        RPC_CLIENT_TRIGGER_FLOURISH = networkObject.RegisterRPC(ClientTriggerFlourish);
        RPC_SERVER_REQUEST_TRIGGER_FLOURISH = networkObject.RegisterRPC(ServerRequestTriggerFlourish);
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }
    protected virtual void Start()
    {

    }

    protected virtual void OnEnable()
    {
        
    }

    protected virtual void OnDisable()
    {

    }

    protected virtual void Update()
    {
        // Nothing moves until NetworkStart has stored the network object.
        if (networkObject == null) { return; }
        if (IsPetAllowedToFollow())
        {
            Vector3 position = GetMoveTowardsPlayer();
            ApplyPosition(position);
        }

        UpdateHeightAnchor();
    }

    private void UpdateHeightAnchor()
    {
        if (heightAnchor)
        {
            // Each frame the anchor closes 5 × deltaTime of its remaining gap to the default
            // offset while following, or to zero while resting.
            if (bPetFollowing)
            {
                SetHeightAnchor(Vector3.Lerp(heightAnchor.localPosition, heightAnchorDefault, Time.deltaTime * 5f));
            }
            else
            {
                SetHeightAnchor(Vector3.Lerp(heightAnchor.localPosition, Vector3.zero, Time.deltaTime * 5f));
            }
        }
    }

    void ApplyPosition(Vector3 position)
    {
        Vector3 movement = position - previousPosition;
        previousPosition = position;
        Vector3 moveDirection = movement.normalized;
        lastDirection = moveDirection;

        // Speed is the distance covered since the last applied position divided by frame time; for
        // example, 0.1 units in 0.02 s gives 5, capped at MaxSpeedParm (10).
        float movementSpd = movement.magnitude / Time.deltaTime;
        movementSpd = Mathf.Clamp(movementSpd, 0, MaxSpeedParm);

        // The pet turns only when it is really moving and the motion is not mostly vertical, which
        // keeps LookRotation away from near-vertical directions while falling or snapping.
        if (movementSpd >= 0.05f && Mathf.Abs(Vector3.Dot(moveDirection, Vector3.up)) < 0.8f)
        {
            targetRotation = Quaternion.LookRotation(moveDirection, Vector3.up);
        }

        transform.position = position;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, RotateTowards * Time.deltaTime);

        // Animation speed eases toward the measured speed at 5 units per second instead of
        // jumping.
        SetAnimationMovementSpeed(Mathf.MoveTowards(animationMovementSpeed, movementSpd, Time.deltaTime * 5.0f));

        // Plain reference check rather than Unity's overloaded null test.
        if (!ReferenceEquals(petSound, null))
        {
            petSound.SetSpeed(movementSpd);
        }
    }

    void UpdateTarget()
    {
        if (!petOwner) { return; }

        bool bValid = false;
        // The target resets to the origin on each refresh and stays there if neither source below
        // is available.
        target = Vector3.zero;

        if (petOwner.GetPlayerTransform())
        {
            // The player transform is used only when it has no PlayerCharacter above it; the
            // character's feet then replace only x and z, keeping that transform's height.
            if (!petOwner.GetPlayerTransform().GetComponentInParent<PlayerCharacter>())
            {
                target = petOwner.GetPlayerTransform().position;
                bValid = true;
            }
        }

        if (ownerCharacter)
        {
            Vector3 feetPosition = ownerCharacter.GetCenterFeetPosition();

            if (bValid)
            {
                target.x = feetPosition.x;
                target.z = feetPosition.z;
            }
            else
            {
                target = feetPosition;
            }

            bValid = true;
        }
    }

    private Vector3 GetMoveTowardsPlayer()
    {
        // The target refreshes at most every 0.05 s; frames in between reuse the stored target.
        if (Time.time - updateTargetTime >= UpdateTargetInterval)
        {
            updateTargetTime = Time.time;
            UpdateTarget();
        }

        Vector3 position = transform.position;

        float yGround = 0;
        float targetYGround = 0;

        bool bGroundValid = false;
        bool bTargetGroundValid = false;

        // Without gravity, the rays also hit trigger colliders.
        QueryTriggerInteraction queryTrigger = bUseGravity ? QueryTriggerInteraction.Ignore : QueryTriggerInteraction.Collide;
        // Both rays start one unit above the pet or the target and point straight down with no
        // range limit; yGround and targetYGround stay 0 when nothing is hit.
        if (Physics.Raycast(position + Vector3.up * 1, Vector3.down, out RaycastHit hit, float.PositiveInfinity, groundMask, queryTrigger))
        {
            yGround = hit.point.y;
            bGroundValid = true;
        }

        if (Physics.Raycast(target + Vector3.up * 1, Vector3.down, out hit, float.PositiveInfinity, targetGroundMask, queryTrigger))
        {
            targetYGround = hit.point.y;
            bTargetGroundValid = true;
        }

        Vector3 targetDirection = target - position;
        float distToTarget = targetDirection.magnitude;

        float speedMul = 1.0f;
        if (distToTarget <= PlayerDistance_Min)
        {
            // When distToTarget is 1 or less, (distToTarget - 1) / 2.5 is zero or negative, so the
            // multiplier always clamps to 0.1; for example, at 0.5 the value is -0.2, which gives
            // 0.1.
            speedMul = Mathf.Clamp((distToTarget - PlayerDistance_Min) / PlayerDistance_IdleMax, 0.1f, 1.0f);
        }

        // Nodes are added only while the target is far away: the first one always, later ones only
        // once they are 0.5 units from the last.
        if (distToTarget > PlayerDistance_Max)
        {
            Vector3 newNode = target;
            if (followNodes.Count == 0)
            {
                followNodes.Enqueue(newNode);
                lastQueuedNode = newNode;
            }
            else if (Vector3.Distance(lastQueuedNode, newNode) >= DistanceBetweenLastNode)
            {
                followNodes.Enqueue(newNode);
                lastQueuedNode = newNode;
            }
        }

        // Any queued node means follow mode; otherwise the pet idles only after a second has
        // passed since its last node movement.
        if (followNodes.Count > 0)
        {
            MoveTowardsNode(ref position, ref bGroundValid, ref speedMul, yGround, targetYGround, bTargetGroundValid, distToTarget, target, targetDirection);
        }
        else if (Time.time - lastPlayerMoveTime >= TimeTillIdle)
        {
            IdleUpdate(ref position, target, distToTarget, bGroundValid, yGround);
        }

        // Without gravity the pet never snaps to the ground, and it reports itself grounded below.
        if (!bUseGravity)
        {
            bGroundValid = false;
        }

        if (bGroundValid)
        {
            SimulateGravity(ref position, yGround);
        }
        else
        {
            // Reached when no ground was hit, the node is on another level, or gravity is off; the
            // grounded flag then equals !bUseGravity.
            SetIsGrounded(bGroundValid || !bUseGravity);
        }

        return position;
    }

    private void SimulateGravity(ref Vector3 position, float yGround)
    {
        // More than 0.1 above the ground, the pet sinks at a tenth of gravity (about 0.98 units/s
        // at -9.81); otherwise it snaps onto the ground.
        float posDiff = Mathf.Abs(yGround - position.y);
        if (position.y > yGround && posDiff > 0.1f)
        {
            position.y += Physics.gravity.y * Time.deltaTime * 0.1f;

            SetIsGrounded(false);
        }
        else
        {
            position.y = yGround;

            SetIsGrounded(true);
        }
    }

    private void MoveTowardsNode(ref Vector3 position, 
        ref bool bGroundValid, 
        ref float speedMul, 
        float yGround, 
        float targetYGround,
        bool bTargetGroundValid,
        float distToTarget,
        Vector3 target,
        Vector3 targetDirection)
    {
        Vector3 node = followNodes.Peek();
        float groundYDif = Mathf.Abs(yGround - node.y);
        float targetGroundYDif = Mathf.Abs(targetYGround - yGround);

        // A node 0.8 to 3 units above or below the ground under the pet counts as another level,
        // so gravity is skipped and the pet can climb or drop to it; differences of 3 or more fall
        // back to ground height.
        bool bFarAwayFromNodeGround = (groundYDif >= 0.8f) && (groundYDif < 3.0f);
        if (bFarAwayFromNodeGround)
        {
            bGroundValid = false;
        }

        Vector3 toTarget = target - node;
        // When the node is within a unit of the target, the pet aims one unit short of the target
        // along the line from the pet, so it stops beside the owner rather than on them.
        if (toTarget.magnitude < 1.0f)
        {
            node = target - targetDirection.normalized * 1.0f;
        }

        // Catch-up: for example, 15 nodes gives dif 5 and adds 2.5 to speedMul; dif is clamped to
        // 1..30, so the bonus stays between 0.5 and 15.
        if (followNodes.Count > NodeSpeedMulMin)
        {
            int dif = followNodes.Count - NodeSpeedMulMin;
            dif = Mathf.Clamp(dif, 1, NodeSpeedMulMax);

            speedMul += dif * 0.5f;
        }

        if (bUseGravity)
        {
            // When the target's ground is 5 or more units from the pet's ground, the pet heads for
            // the target's ground height instead.
            if (targetGroundYDif >= 5f & bTargetGroundValid)
            {
                node.y = targetYGround;
            }
            else if (!bFarAwayFromNodeGround)
            {
                node.y = yGround;
            }
        }

        // In range, the pet moves at 5 units/s times speedMul; beyond 100 units or with 40 or more
        // nodes, it teleports to the node.
        if (distToTarget < 100 && followNodes.Count < NodeTeleport)
        {
            position = Vector3.MoveTowards(position, node, Time.deltaTime * MovementSpeed * speedMul);
        }
        else
        {
            position = node;
        }

        // Node movement postpones idling and forces a new idle point.
        bNextIdlePosition = true;
        lastPlayerMoveTime = Time.time;

        // The adjusted node is compared, not the queued one, so a lowered or shortened node still
        // counts as reached and is dequeued.
        if (Vector3.Distance(node, position) <= 0.1f)
        {
            followNodes.Dequeue();
        }
    }

    private void IdleUpdate(ref Vector3 position, 
        Vector3 centerFeetPosition, 
        float distanceFromFeet, 
        bool bGroundValid,
        float yGround)
    {
        // A new idle point is due after node movement or when the random 3–5 s period runs out;
        // clients reset their timer too, but only the server picks the point and sends it.
        if (bNextIdlePosition || Time.time - idleTime >= idleTimeEnd)
        {
            bNextIdlePosition = false;
            idleTime = Time.time;
            idleTimeEnd = Random.Range(NextIdleMin, NextIdleMax);

            if (networkObject.IsServer())
            {
                Vector2 random = Random.insideUnitCircle;
                // Normalizing puts the offset on the unit circle, so a nonzero sample lands
                // exactly 2.5 units from the owner's feet.
                random = random.normalized * 1;
                random.x = Mathf.Clamp(random.x, -1, 1);
                random.y = Mathf.Clamp(random.y, -1, 1);

                idlePosition = centerFeetPosition + new Vector3(random.x, 0, random.y) * PlayerDistance_IdleMax;
                if (bGroundValid)
                {
                    idlePosition.y = yGround;
                }

                networkObject.SendRPC(RPC_CLIENT_SET_IDLE_POSITION, RPCRecievers.Replicated, idlePosition);
            }
        }

        Vector3 moveDir = idlePosition - position;
        Vector3 moveDirNorm = moveDir.normalized;

        // Stops once within 0.1 of the idle point.
        if (moveDir.magnitude < 0.1f) { return; }

        // Within 1.5 units of the feet, adding the direction away from the owner steers the pet
        // around them.
        if (distanceFromFeet < 1.5f)
        {
            moveDirNorm += (position - centerFeetPosition).normalized;
        }

        // Idle movement runs at 2 units/s, and gravity handles the height afterwards.
        position += moveDirNorm.normalized * Time.deltaTime * IdleSpeed;
    }

    protected virtual void FixedUpdate()
    {
        if (networkObject == null) { return; }
        // Only the server pushes doors.
        if (networkObject.IsServer())
        {
            PhysicsSimDoors();
        }
    }

    private void PhysicsSimDoors()
    {
        if (Time.time - physicsSimTime >= PhysicsSimDoorInterval)
        {
            physicsSimTime = Time.time;

            physicsSimCount = Physics.OverlapSphereNonAlloc(transform.position, PetRadius, physicsSimBuffer, physicsSimLayerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < physicsSimCount; i++)
            {
                Door door = physicsSimBuffer[i].gameObject.GetComponentElseParent<Door>();
                if (door)
                {
                    Rigidbody body = door.GetRigidbody();
                    if (body)
                    {
                        // Each door's rigidbody gets a velocity change of 10 in the last movement
                        // direction, applied at the pet's position.
                        body.AddForceAtPosition(lastDirection * DoorOpenForce, transform.position, ForceMode.VelocityChange);
                    }
                }
            }
        }
    }

    protected virtual void OnDestroy()
    {
        // Removes the subscription added in OnPetOwnerChanged.
        if (petOwner)
        {
            petOwner.onPlayerSpawned -= OnPlayerSpawned;
        }
    }

    protected void OnPlayerSpawned(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        ownerCharacter = playerCharacter;
    }

    protected virtual void OnPetOwnerChanged(PlayerController petOwner)
    {
        // Only the first owner is adopted; later changes are ignored once one is set.
        if (this.petOwner) { return; }

        this.petOwner = petOwner;
        if (petOwner)
        {
            petOwner.onPlayerSpawned += OnPlayerSpawned;

            // If the character already exists, it is taken now, since its spawn event will not
            // fire for it again.
            if (petOwner.GetPlayerCharacter())
            {
                OnPlayerSpawned(petOwner, petOwner.GetPlayerCharacter());
            }
        }
    }

    void ClientSetPetFollowing(HawkNetReader reader, HawkRPCInfo info)
    {
        // The host has already applied this state in SetPetFollowing; clients also snap to the
        // host's position and rotation.
        if (networkObject.IsServer()) { return; }

        SetPetFollowing_Internal(reader.ReadBoolean());
        transform.position = reader.ReadVector3();
        transform.rotation = reader.ReadQuaternion();
    }

    void ClientSetIdlePosition(HawkNetReader reader, HawkRPCInfo info) 
    {
        if (networkObject.IsServer()) { return; }

        idlePosition = reader.ReadVector3();
    }

    void ClientTriggerFlourish(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer()) { return; }

        TriggerFlourish(false);
    }

    void ServerRequestTriggerFlourish(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer()) { return; }

        TriggerFlourish(true);
    }

    void SetAnimationMovementSpeed(float animationMovementSpeed)
    {
        this.animationMovementSpeed = animationMovementSpeed;

        if (petSound)
        {
            // Idle sound state holds at 0.5 or below.
            petSound.SetIsIdling(animationMovementSpeed <= 0.5f);
        }

        if (animator)
        {
            animator.SetFloat(Animator_Speed_ID, animationMovementSpeed);

            // Playback speed is half the movement speed times animSpeedMul, never below normal;
            // for example, speed 6 with multiplier 1 gives 3.
            animator.speed = Mathf.Clamp(animationMovementSpeed * animSpeedMul * 0.5f, 1, 10);
        }
    }

    public Pet GetPet()
    {
        return pet;
    }

    public Transform GetHeightAnchor() 
    { 
        return heightAnchor; 
    }

    public PlayerController GetPetOwner() 
    {
        if (!pet) { return null; }

        return pet.GetPetOwner(); 
    }

    public void AnimationState_SetFlourishing(bool bPetFlourishing)
    {
        // While this is true, IsPetAllowedToFollow returns false, so Update stops moving the pet.
        this.bPetFlourishing = bPetFlourishing;

        if (animator)
        {
            animator.speed = 1;
        }

        if (bPetFlourishing)
        {
            if (flourishParticle)
            {
                flourishParticle.Play();
            }

            if (petSound)
            {
                petSound.SetSpeed(0);
                petSound.TriggerFlourish();
            }
        }

        if (petSound)
        {
            // The looping pet sound pauses for the duration of the flourish and resumes
            // afterwards.
            petSound.SetPetSoundPaused(bPetFlourishing);
        }

        onAnimationState_SetFlourishing?.Invoke(bPetFlourishing);
    }

    /// <summary>
    /// With bReplicated, the server broadcasts to clients and a client asks the host, whose handler
    /// calls again with true to broadcast; each caller also plays the flourish locally.
    /// </summary>
    public void TriggerFlourish(bool bReplicated)
    {
        if (bReplicated && networkObject != null)
        {
            if (networkObject.IsServer())
            {
                networkObject.SendRPC(RPC_CLIENT_TRIGGER_FLOURISH, RPCRecievers.Replicated);
            }
            else
            {
                networkObject.SendRPC(RPC_SERVER_REQUEST_TRIGGER_FLOURISH, RPCRecievers.Host);
            }
        }

        // An airborne pet defers the flourish until SetIsGrounded reports landing.
        if (!bIsGrounded)
        {
            bAwaitingFlourishing = true;
            return;
        }
        bAwaitingFlourishing = false;

        // Skipped while resting or already flourishing.
        if (IsPetAllowedToFlourish())
        {
            if (animator)
            {
                animator.SetTrigger(Animator_Flourish);
            }
        }
    }

    public void SetPetFollowing(bool bPetFollowing)
    {
        if (networkObject == null || !networkObject.IsServer()) { return; }

        SetPetFollowing_Internal(bPetFollowing);
        // The RPC carries the state plus position and rotation, so clients snap to the host's
        // pose.
        networkObject.SendRPC(RPC_CLIENT_SET_PET_FOLLOWING, true, RPCRecievers.ReplicatedBuffered, bPetFollowing, transform.position, transform.rotation);
    }

    void SetPetFollowing_Internal(bool bPetFollowing)
    {
        this.bPetFollowing = bPetFollowing;

        // Clearing the trail drops any pending catch-up when following is toggled.
        followNodes.Clear();

        SetAnimationMovementSpeed(0);

        if (petSound)
        {
            petSound.SetSpeed(0);
            petSound.SetIsResting(!bPetFollowing);
        }

        if (animator)
        {
            animator.SetBool(Animator_Resting_ID, !bPetFollowing);
            animator.speed = 1;
        }

        onPetFollowingChanged?.Invoke(bPetFollowing);
    }

    public bool IsPetFollowing() { return bPetFollowing; }

    public bool IsPetAllowedToFollow() { return IsPetFollowing() && !bPetFlourishing; }

    public void SetHeightAnchor(Vector3 heightAnchorPosition)
    {
        if (heightAnchor)
        {
            heightAnchor.localPosition = heightAnchorPosition;
        }
    }

    void SetIsGrounded(bool bIsGrounded)
    {
        this.bIsGrounded = bIsGrounded;

        // Plays a flourish that was deferred while the pet was airborne.
        if (bAwaitingFlourishing && bIsGrounded)
        {
            TriggerFlourish(false);
        }
    }

    public bool IsPetFlourishing() { return bPetFlourishing; }

    public bool IsPetAllowedToFlourish() { return !bPetFlourishing && bPetFollowing; }

    protected virtual void OnDrawGizmos()
    {
        Gizmos.color = Color.yellow;
        // Draws the queued follow nodes as yellow spheres of PetRadius.
        foreach (Vector3 pos in followNodes)
        {
            Gizmos.DrawSphere(pos, PetRadius);
        }
    }


}
