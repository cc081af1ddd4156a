/*
 * Hovers and steers a player hoverboard, and shares its speed and hover state for sound. While
 * there is a driver, every peer runs SimulateMovement each fixed step. That step raycasts down for
 * ground, applies vertical hover force, tilt and yaw torque, movement and jump, and writes
 * horizontal speed and a hover value into hoverboardUpdate. The server sends that message every
 * 0.1 seconds to all peers and feeds its own sound; clients do the same from
 * ClientHoverboardUpdate. OnVehicleEnabledChanged switches mass, angular drag, collision mode,
 * collider material, particles and engine sound between riding and parked values.
 */
using HawkNetworking;
using UnityEngine;

public class HoverboardUpdate : IHawkMessage
{
    public float velocity;
    /// <summary>
    /// Speed is sent as a full float; the hover value goes through compressed input.
    /// </summary>
    public float hoverValue; // -1 - 1

    public void Deserialize(HawkNetReader reader)
    {
        velocity = reader.ReadSingle();
        hoverValue = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(velocity);
        writer.WriteCompressedInput(hoverValue);
    }
}

public class PlayerHoverboardMovement : PlayerVehicleLandMovement
{
    [SerializeField]
    private float hoverHeight = 2;
    [SerializeField]
    private float forwardSpeed = 40;
    [SerializeField]
    private float sideSpeed = 35;
    [SerializeField]
    private float clampSpeed = 40;
    [SerializeField]
    private float ridingMass = 50;
    [SerializeField]
    private float ridingAngularDrag = 0.2f;
    [SerializeField]
    private float balanceDamping = 1;
    [SerializeField]
    private float balanceFrequency = 15;
    [SerializeField]
    private float jumpForce = 15;
    [SerializeField]
    private BaseParticle[] hoverParticles;
    [SerializeField]
    private Collider mainCollider;
    [SerializeField]
    private PhysicMaterial ridingPhysicsMaterial;
    private PlayerHoverboard hoverboard;
    private PlayerHoverboardInput hoverboardInput;
    private PlayerHoverboardSound hoverboardSound;
    private float offMass;
    private float offAngularDrag;
    private int groundMask;
    private float lastJumpTime;
    private HoverboardUpdate hoverboardUpdate = new HoverboardUpdate();
    private float impactTime;
    private Vector3 currentUpAxis;

    private const float TimeTillNextJump = 1f;
    private const float TiltSpeed = 5;
    private const float FallMaxSpeed = 30;
    private const float HoverBoardUpdatePacket = 0.1f;
    private const float ImpactInterval = 0.1f;
    private const float MinImpactForce = 6;
    private byte RPC_CLIENT_HOVERBOARD_UPDATE;
    private float hoverboardUpdateTime;

    protected override void Awake()
    {
        base.Awake();

        // Stores the parked values so disabling the vehicle can restore them.
        offMass = rigidbody.mass;
        offAngularDrag = rigidbody.angularDrag;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_HOVERBOARD_UPDATE = networkObject.RegisterRPC(ClientHoverboardUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        hoverboard = GetComponent<PlayerHoverboard>();
        hoverboardInput = GetComponent<PlayerHoverboardInput>();
        hoverboardSound = GetComponent<PlayerHoverboardSound>();
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        // The mask is built here, so the ground raycast uses an empty mask until the first enable
        // or disable.
        groundMask = LayerMask.GetMask("World", "Vehicle", "Default", "Terrain", "Road", "Building", "MeshDisplacement");

        for (int i = 0; i < hoverParticles.Length; i++)
        {
            if (hoverParticles[i])
            {
                if (bVehicleEnabled)
                {
                    hoverParticles[i].Play();
                }
                else
                {
                    hoverParticles[i].Stop();
                }
            }
        }

        if (bVehicleEnabled)
        {
            if (hoverboardSound)
            {
                hoverboardSound.StartEngine();
            }

            rigidbody.mass = ridingMass;
            rigidbody.angularDrag = ridingAngularDrag;
            // Continuous detection while riding; Discrete is restored when parked.
            rigidbody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

            if (mainCollider)
            {
                mainCollider.sharedMaterial = ridingPhysicsMaterial;
            }
        }
        else
        {
            if (hoverboardSound)
            {
                hoverboardSound.StopEngine();
            }

            rigidbody.mass = offMass;
            rigidbody.angularDrag = offAngularDrag;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;

            if (mainCollider)
            {
                mainCollider.sharedMaterial = null;
            }
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        // Not limited to the server, so a peer with a driver set also simulates locally.
        if (hoverboard.GetDriverPlayerController())
        {
            SimulateMovement(hoverboardInput.GetLatestInput());
        }

        if (networkObject.IsServer())
        {
            ServerUpdatePacket();
        }
    }

    private void ServerUpdatePacket()
    {
        // Sends the values from the most recent simulation step.
        if (Time.time - hoverboardUpdateTime >= HoverBoardUpdatePacket)
        {
            hoverboardUpdateTime = Time.time;
            networkObject.SendRPCUnreliable(RPC_CLIENT_HOVERBOARD_UPDATE, RPCRecievers.All, hoverboardUpdate.SerializeNonAlloc());

            if (hoverboardSound)
            {
                hoverboardSound.SetVelocityHover(hoverboardUpdate.velocity, hoverboardUpdate.hoverValue);
            }
        }
    }

    private void SimulateMovement(HoverboardInput input)
    {
        var position = rigidbody.position;

        bool grounded = false;

        var bCanJump = Time.time - lastJumpTime >= TimeTillNextJump;
        var velocity = rigidbody.velocity;

        Vector3 slopeNormalAxis = Vector3.up;
        float hover = 0;

        // While rising within 1 second of a jump, the ground check and hover force are skipped so
        // the jump isn't pulled back down.
        if (bCanJump || velocity.y < 0)
        {
            if (Physics.Raycast(position, Vector3.down, out var hit, hoverHeight + 0.1f, groundMask, QueryTriggerInteraction.Ignore))
            {
                // Hits on colliders set to ignore collision with mainCollider don't count as
                // ground.
                if (!Physics.GetIgnoreCollision(mainCollider, hit.collider))
                {
                    float ourHeight = hit.point.y + hoverHeight;
                    // Distance above the midpoint of the hover height, clamped to -1 to 1: with
                    // hoverHeight 2, ground at y 0 and the board at y 1.5 this gives 1.5 - 1 =
                    // 0.5.
                    hover = Mathf.Clamp(position.y - (hit.point.y + (hoverHeight * 0.5f)), -1.0f, 1.0f);

                    Vector3 force = HawkMathUtils.ComputeForce(rigidbody, new Vector3(position.x, ourHeight, position.z));
                    // Only the vertical part of the hover force is applied, so holding height
                    // never moves the board sideways.
                    force.x = 0;
                    force.z = 0;
                    rigidbody.AddForce(force);
                    grounded = true;

                    // Surfaces whose normal is tilted more than about 78 degrees from up (dot
                    // below 0.2) are not used for tilting.
                    if (Vector3.Dot(Vector3.up, hit.normal) >= 0.2f)
                    {
                        slopeNormalAxis = hit.normal;
                    }
                }
            }
        }

        hoverboardUpdate.hoverValue = hover;

        currentUpAxis = Vector3.Slerp(currentUpAxis, slopeNormalAxis, Time.fixedDeltaTime * TiltSpeed);

        // Rotates the current orientation so its up matches the smoothed slope normal, then
        // replaces yaw with the camera angle before computing the balancing torque.
        Quaternion targeedRotation = Quaternion.FromToRotation(transform.up, currentUpAxis) * rigidbody.rotation;
        var cameraRotation = targeedRotation.eulerAngles;
        cameraRotation.y = input.cameraYAngle;
        targeedRotation = Quaternion.Euler(cameraRotation);
        var torque = HawkMathUtils.ComputeTorque(rigidbody, targeedRotation, balanceFrequency, balanceDamping);
        rigidbody.AddTorque(torque);

        var forward = transform.forward * input.movement.y;
        var right = transform.right * input.movement.x;

        // In the air the vertical parts of the movement directions are removed, so a tilted board
        // cannot fly up or dive.
        if (!grounded)
        {
            forward.y = 0;
            right.y = 0;
        }
        else
        {
            if (input.bJump)
            {
                if (bCanJump)
                {
                    lastJumpTime = Time.time;
                    // The jump is applied by writing the vertical speed that is assigned back to
                    // the rigidbody at the end of the step.
                    velocity.y = jumpForce;
                }
            }
        }

        rigidbody.AddForce(forward * forwardSpeed, ForceMode.Acceleration);
        rigidbody.AddForce(right * sideSpeed, ForceMode.Acceleration);

        // local downforce
        var downForce = Vector3.Cross(currentUpAxis, Vector3.up);
        // Perpendicular to the smoothed up axis with a downward component, and zero on level
        // ground; for a tilt angle t its size works out to 50 × sin³ t, e.g. 6.25 at 30 degrees.
        var normalForce = Vector3.Cross(currentUpAxis, downForce);
        var localUp = Mathf.Abs(Vector3.Dot(normalForce, Vector3.up)) * 50f * normalForce;
        rigidbody.AddForce(localUp, ForceMode.Acceleration);

        // speed
        float y = velocity.y;
        velocity.y = 0;
        // Horizontal speed is capped at clampSpeed plus the slope force, so at a 30 degree tilt
        // the default 40 becomes 46.25.
        velocity = Vector3.ClampMagnitude(velocity, clampSpeed + localUp.magnitude);

        // Update Velocity
        hoverboardUpdate.velocity = velocity.magnitude;

        // Velocity.y is changed for jumping
        if (y < -FallMaxSpeed)
        {
            y = -FallMaxSpeed;
        }
        velocity.y = y;
        rigidbody.velocity = velocity;
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        // The timestamp is updated before the strength check, so any contact, even a weak one,
        // starts a new 0.1 second window.
        if (Time.time - impactTime >= ImpactInterval)
        {
            impactTime = Time.time;

            var relativeVelocity = collision.relativeVelocity;
            if (relativeVelocity.magnitude >= MinImpactForce)
            {
                // Plays a sound only when the collision maps to a wobbly surface.
                if (WobblySurfaceMaterial.HandleCollisionEvent(collision, out WobblySurface wobblySurface))
                {
                    if (hoverboardSound)
                    {
                        hoverboardSound.PlayImpactOneShot(wobblySurface);
                    }
                }
            }
        }
    }

    private void ClientHoverboardUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Overwrites the local values; on a peer that also simulates, the next step writes them
        // again.
        hoverboardUpdate.Deserialize(reader.ReadBytesAndSize());

        if (hoverboardSound)
        {
            hoverboardSound.SetVelocityHover(hoverboardUpdate.velocity, hoverboardUpdate.hoverValue);
        }
    }
}
