/*
 * Moves a bumper boat by setting its velocity directly and turning it through a ConfigurableJoint
 * rotation drive. Awake configures the joint and subscribes to the engine events that switch the
 * drive on or off. On the server, each fixed step with a driver aims the joint at the input's
 * camera yaw and adds capped horizontal velocity. On collision between bumper boats, the faster
 * one resets both velocities, applies opposing impulses and plays a bounce sound that the server
 * forwards to clients.
 */
using FMODUnity;
using HawkNetworking;
using NWH.DWP2.WaterObjects;
using UnityEngine;

/// <summary>
/// Movement script of the Bumper Boat.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(ConfigurableJoint))]
public class PlayerBumperBoatMovement : PlayerVehicleSeaMovement
{
    #region [Declarations]
    /// <summary>
    /// Cap on horizontal speed in m/s; vertical velocity is not limited.
    /// </summary>
    private const float MaxSpeed = 10.0f;
    /// <summary>
    /// Velocity added per second at full input: 1.2 m/s per step at a 0.02 s fixed step, so top
    /// speed is reached in about nine steps.
    /// </summary>
    private const float AcclerationSpeed = 60.0f;
    /// <summary>
    /// Minimum seconds between two bounces handled by this boat.
    /// </summary>
    private const float BounceInterval = 0.1f;

    [SerializeField, EventRef] private string bounceImpactSound = "event:/Impacts/Impacts_BumperCarBump";
    [SerializeField] private WaterObject[] waterObjects;

    private byte RPC_CLIENT_PLAY_BOUNCE;

    private PlayerBumperBoat playerBumper;
    private PlayerBumperBoatInput playerBumperInput;
    private ConfigurableJoint joint;
    /// <summary>
    /// Stored drive with spring 5000 and damper 100, applied only while the engine is on.
    /// </summary>
    private JointDrive moveDrive;
    private Quaternion startRotation;
    private float bounceTime;
    #endregion

    #region [Private Methods - Init]
    protected override void Awake()
    {
        base.Awake();

        playerBumper = GetComponent<PlayerBumperBoat>();
        playerBumperInput = GetComponent<PlayerBumperBoatInput>();

        startRotation = transform.localRotation;

        joint = GetComponent<ConfigurableJoint>();
        // The joint axes are set to world-aligned up and right before the target rotations in
        // SimulateInput are computed against startRotation.
        joint.rotationDriveMode = RotationDriveMode.XYAndZ;
        joint.axis = Vector3.up;
        joint.secondaryAxis = Vector3.right;

        moveDrive = joint.angularXDrive;
        moveDrive.positionSpring = 5000.0f;
        moveDrive.positionDamper = 100.0f;

        playerBumper.onEngineOn += OnEngineOn;
        playerBumper.onEngineOff += OnEngineOff;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLAY_BOUNCE = networkObject.RegisterRPC(ClientPlayBounce);
    }

    private void OnEngineOff()
    {
        if (joint)
        {
            // A default JointDrive has no spring or damper, so the boat stops rotating toward the
            // target but can still turn freely.
            joint.angularXDrive = new JointDrive();
        }
    }

    private void OnEngineOn()
    {
        if (joint)
        {
            joint.angularXDrive = moveDrive;
        }
    }

    protected override void FixedUpdate_Special()
    {
        // OnAssignedOwnershipChanged
        if (networkObject is null)
        {
            return;
        }

        base.FixedUpdate_Special();

        if (networkObject.IsServer() && 
            playerBumper.GetDriverPlayerController() &&
            playerBumperInput)
        {
            SimulateInput(playerBumperInput.GetLatestInput());
        }
    }

    private void SimulateInput(BumperBoatInput input)
    {
        if (!rigidbody)
        {
            return;
        }

        if (IsInWater())
        {
            // Rotate
            if (joint)
            {
                // Target yaw is the input's cameraY in degrees about world up, applied relative to
                // the rotation captured in Awake.
                Quaternion to = Quaternion.AngleAxis(input.cameraY, Vector3.up);
                joint.SetTargetRotationLocal(to, startRotation);
            }

            // Accelerate
            Vector3 velocity = rigidbody.velocity;
            {
                // Forward and sideways inputs add together; a diagonal at full input adds about
                // 1.7 times one axis before the clamp below.
                velocity += transform.forward * input.acceleration * AcclerationSpeed * Time.fixedDeltaTime;
                velocity += transform.right * input.horizontal * AcclerationSpeed * Time.fixedDeltaTime;

                // The vertical part is removed before clamping so only horizontal speed counts
                // toward MaxSpeed, then restored so that gravity and buoyancy still act.
                velocity.y = 0.0f;
                velocity = Vector3.ClampMagnitude(velocity, MaxSpeed);

                velocity.y = rigidbody.velocity.y;
            }
            rigidbody.velocity = velocity;
        }
    }
    #endregion

    #region [Private Methods - Updates]
    private void PlayBounce()
    {
        // Plays locally on whichever machine handles the collision.
        RuntimeManager.PlayOneShotAttached(bounceImpactSound, gameObject);

        // Only the server relays the sound; ClientPlayBounce ignores the echo on the server so it
        // is not played twice there.
        if (networkObject is not null && networkObject.IsServer())
        {
            // Just send an RPC back
            networkObject.SendRPC(RPC_CLIENT_PLAY_BOUNCE, RPCRecievers.All);
        }
    }
    #endregion

    #region [IHawkOptimized]
    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
        {
            return false;
        }

        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            // Every listed water object is disabled while optimized, which stops buoyancy
            // entirely.
            for (int i = 0; i < waterObjects.Length; i++)
            {
                waterObjects[i].enabled = !bIsOptimized;
            }
        }
    }
    #endregion

    #region [MonoBehaviour-Callbacks]
    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        // If hit other bumper boat
        PlayerBumperBoatMovement otherBumperBoat = collision.gameObject.GetComponentElseParent<PlayerBumperBoatMovement>();
        if (otherBumperBoat && Time.time - bounceTime >= BounceInterval)
        {
            bounceTime = Time.time;

            if (rigidbody && otherBumperBoat.GetRigidbody())
            {
                Rigidbody otherBoatRigidbody = otherBumperBoat.GetRigidbody();
                if (!otherBoatRigidbody)
                {
                    return;
                }
                
                // The direction is negated so this boat is thrown back the way it came while the
                // other is pushed forward along this boat's motion.
                Vector3 currentDirection = -rigidbody.velocity;
                currentDirection.y = 0.0f;

                Vector3 otherDirection = otherBoatRigidbody.velocity;
                otherDirection.y = 0.0f;

                // Check to see if this bumper is faster than the other one
                if (currentDirection.magnitude > otherDirection.magnitude)
                {
                    PlayBounce();

                    PlayerBumperBoat other = otherBumperBoat.GetComponent<PlayerBumperBoat>();
                    if (other)
                    {
                        // Additional factors for being a driver or not (higher bounce if entered as a driver leads to a faster knockback)
                        float push = playerBumper.GetDriverPlayerController() ? 200.0f : 50.0f; 
                        float otherPush = other.GetDriverPlayerController() ? 200.0f : 50.0f;

                        // Reset velocity
                        rigidbody.velocity = Vector3.zero;
                        otherBoatRigidbody.velocity = Vector3.zero;

                        rigidbody.AddForce(currentDirection * push, ForceMode.Impulse);
                        otherBoatRigidbody.AddForce(-currentDirection * otherPush, ForceMode.Impulse);
                    }
                }
            }
        }
    }
    #endregion

    #region [RPCs]
    private void ClientPlayBounce(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        PlayBounce();
    }
    #endregion
}
