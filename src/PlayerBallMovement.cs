/*
 * Drives a rolling ball vehicle on the server. Each physics step, SimulateVehicle reads the latest
 * input from PlayerBallInput, animates the seated driver, and clamps and sets the ball's velocity.
 * It then adds camera-relative acceleration, lets the ball jump off nearby floor colliders, and
 * turns a jointed seat body toward the camera yaw with a spring torque. The seat body's rest pose
 * is captured in Awake as an offset from centerTransform and restored on entering, on vehicle
 * enable changes, and whenever it drifts too far. Jumps and hard landings call PlayerBallSound,
 * and water objects are switched off while the vehicle is optimized.
 */
using UnityEngine;
using NWH.DWP2.WaterObjects;

public class PlayerBallMovement : PlayerVehicleLandMovement
{
    /// <summary>
    /// Speed cap in units per second, applied before a jump writes its vertical velocity, so the
    /// speed on a jump step can exceed it.
    /// </summary>
    const float MaxSpeed = 20f;
    /// <summary>
    /// Acceleration per unit of movement input, added with ForceMode.Acceleration so the ball's
    /// mass has no effect.
    /// </summary>
    const float Force = 10f;
    /// <summary>
    /// Vertical velocity that a jump sets directly, replacing the current vertical speed rather
    /// than adding to it.
    /// </summary>
    const float JumpForce = 10f;

    /// <summary>
    /// Serves both as the radius of the floor search around centerTransform for jumps and as the
    /// farthest the seat body may drift from its rest point before it is snapped back.
    /// </summary>
    [SerializeField] float jumpRadius = 2f;

    [SerializeField] ConfigurableJoint playerJoint;
    [SerializeField] Rigidbody playerJointRigidbody;
    [SerializeField] Transform centerTransform;

    [SerializeField] WaterObject[] waterObjects;

    PlayerBallInput ballInput;
    PlayerBallSound ballSound;

    Quaternion startRotation;
    /// <summary>
    /// Adding this to the current centerTransform position gives the seat body's rest point that
    /// every reset returns to.
    /// </summary>
    Vector3 startOffset;
    LayerMask floorMask;

    float lastImpactTime = 0f;

    /// <summary>
    /// Together with previousJumpCollider, this stops the same collider from giving another jump
    /// within one second.
    /// </summary>
    float lastJumpTime = 0f;
    Collider previousJumpCollider = null;
    /// <summary>
    /// Fixed buffer for the non-allocating overlap query, so any hits past 30 are dropped.
    /// </summary>
    Collider[] jumpCollidersBuffer = new Collider[30];

    protected override void Awake()
    {
        base.Awake();

        startRotation = playerJointRigidbody.rotation;
        startOffset = playerJointRigidbody.position - centerTransform.position;

        ActionEnterExitInteract actionEnterExitInteract = GetComponentInChildren<ActionEnterExitInteract>();
        if (actionEnterExitInteract)
        {
            actionEnterExitInteract.onPlayerPreEnter += OnPlayerPreEnter;
        }

        // Floor layers a jump may push off from; the sound component's grounded check uses the
        // same set without WaterCollide.
        floorMask = LayerMask.GetMask("World", "Road", "Building", "Default", "WaterCollide", "Terrain");
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // These are fetched here, so SimulateVehicle can only run after NetworkStart.
        ballInput = GetComponent<PlayerBallInput>();
        ballSound = GetComponent<PlayerBallSound>();
    }

    void OnPlayerPreEnter (PlayerController playerController)
    {
        // Both transform and rigidbody are written so the pose takes effect at once rather than at
        // the next physics sync.
        playerJointRigidbody.transform.position = playerJointRigidbody.position = centerTransform.position + startOffset;
        playerJointRigidbody.transform.rotation = playerJointRigidbody.rotation = startRotation;
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        //Fix weird bug of not refreshing position and rotation of the joint point upon enabling the vehicle.
        //Also set the motion axes (free them when seated, lock them when not seated)
        playerJointRigidbody.transform.position = playerJointRigidbody.position = centerTransform.position + startOffset;
        playerJointRigidbody.transform.rotation = playerJointRigidbody.rotation = startRotation;
        playerJoint.yMotion = playerJoint.zMotion = playerJoint.xMotion = bVehicleEnabled ? ConfigurableJointMotion.Free : ConfigurableJointMotion.Locked;
        playerJoint.angularYMotion = playerJoint.angularZMotion = playerJoint.angularXMotion = bVehicleEnabled ? ConfigurableJointMotion.Free : ConfigurableJointMotion.Locked;
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();
        // Physics driving runs only on the server; clients do not simulate the ball here.
        if (networkObject == null)
            return;
        if (networkObject.IsServer())
        {
            SimulateVehicle(ballInput.GetLatestInput());
        }
    }

    void SimulateVehicle (BallInput input)
    {
        //Animate Ball
        PlayerController playerController = playerVehicle.GetDriverPlayerController();
        if(playerController)
        {
            PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
            if (playerCharacter)
            {
                PlayerCharacterAnimController animController = playerCharacter.GetPlayerCharacterAnimController();
                if (animController)
                {
                    Vector3 velocity = rigidbody.velocity;
                    // Each horizontal axis is clamped to [-1, 1] for the animator, so a ball
                    // moving at 8 on x animates the same as one moving at 1.
                    velocity.x = Mathf.Clamp(velocity.x, -1f, 1f);
                    velocity.z = Mathf.Clamp(velocity.z, -1f, 1f);
                    animController.UpdateDefaultAnimation(velocity.x, velocity.z, false, false);
                }
            }
        }

        //Set the position of the ball joints
        Vector3 seatRestPosition = centerTransform.position + startOffset;
        // Snaps the seat body back once it is jumpRadius (2 by default) or more from its rest
        // point, so the joint cannot stretch without limit.
        if (Vector3.Distance(seatRestPosition, playerJointRigidbody.position) >= jumpRadius)
        {
            playerJointRigidbody.transform.position = playerJointRigidbody.position = seatRestPosition;
        }

        Vector3 desiredVelocity = rigidbody.velocity;
        // For example, a velocity of 30 is cut to 20 here, and a jump then replaces y with 10.
        desiredVelocity = Vector3.ClampMagnitude(desiredVelocity, MaxSpeed);

        if (input.bJump && networkObject != null)
        {
            int numberOfHits = Physics.OverlapSphereNonAlloc(centerTransform.position, jumpRadius, jumpCollidersBuffer, floorMask, QueryTriggerInteraction.Ignore);
            for(int i = 0; i < numberOfHits; i++)
            {
                //Dont jump from self
                if (jumpCollidersBuffer[i].GetComponentElseParent<HawkNetworking.HawkNetworkBehaviour>() == networkObject.GetNetworkBehaviour())
                    continue;
                //Prevent jumping with the same collider a lot of times
                if(Time.time - lastJumpTime < 1f && jumpCollidersBuffer[i] == previousJumpCollider)
                    continue;
                // The first acceptable collider ends the loop, so one step gives at most one jump
                // and one bounce sound.
                lastJumpTime = Time.time;
                previousJumpCollider = jumpCollidersBuffer[i];
                //Jump from object below
                desiredVelocity.y = JumpForce;
                if (!ballSound)
                    break;
                ballSound.Bounce();
                break;
            }
        }

        rigidbody.velocity = desiredVelocity;

        // Input is rotated by the camera yaw around world up, so vertical input pushes along the
        // camera's horizontal forward and horizontal input along its right.
        Vector3 forceForward = Quaternion.AngleAxis(input.yCamera, Vector3.up) * Vector3.forward * input.vertical;
        Vector3 forceSide = Quaternion.AngleAxis(input.yCamera, Vector3.up) * Vector3.right * input.horizontal;

        rigidbody.AddForce(forceForward * Force, ForceMode.Acceleration);
        rigidbody.AddForce(forceSide * Force, ForceMode.Acceleration);

        //Go to desired angle
        Quaternion desiredRotation = Quaternion.Euler(0f, input.yCamera, 0f);
        float frequency = 20f;
        float damping = 0.2f;
        // These are PD gains: stiffness is (6·20)²·0.25 = 3600 and the damping factor is
        // 4.5·20·0.2 = 18.
        float stiffness = (6f * frequency) * (6f * frequency) * 0.25f;
        float dampingFactor = 4.5f * frequency * damping;

        Quaternion rotationDelta = desiredRotation * Quaternion.Inverse(playerJointRigidbody.transform.rotation);
        // A quaternion and its negation are the same rotation; flipping to w ≥ 0 keeps the angle
        // at 180 degrees or less, so the torque turns the short way round.
        if (rotationDelta.w < 0f)
        {
            rotationDelta.x = -rotationDelta.x;
            rotationDelta.y = -rotationDelta.y;
            rotationDelta.z = -rotationDelta.z;
            rotationDelta.w = -rotationDelta.w;
        }
        rotationDelta.ToAngleAxis(out float angle, out Vector3 axis);
        axis.Normalize();
        // ToAngleAxis returns degrees, so scaling the axis by Deg2Rad makes axis·angle a rotation
        // vector in radians.
        axis *= Mathf.Deg2Rad;

        Vector3 torque = stiffness * axis * angle - dampingFactor * playerJointRigidbody.angularVelocity;
        Quaternion inertiaToWorld = playerJointRigidbody.inertiaTensorRotation * playerJointRigidbody.transform.rotation;
        // The torque is moved into the body's principal inertia frame, scaled by the inertia
        // tensor and moved back, so the spring works as an angular acceleration whatever the seat
        // body's mass distribution.
        torque = Quaternion.Inverse(inertiaToWorld) * torque;
        torque.Scale(playerJointRigidbody.inertiaTensor);
        torque = inertiaToWorld * torque;
        playerJointRigidbody.AddTorque(torque);
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);
        // Impact sounds are limited to one per half second, and only an impact that passes every
        // check restarts the timer.
        if (Time.time - lastImpactTime < 0.5f)
            return;
        if (collision.gameObject.layer == LayerMask.NameToLayer("Ragdoll"))
            return;
        Vector3 collisionForce = collision.relativeVelocity;
        // Only hits with a vertical relative speed of at least 5 count, so sliding along walls or
        // the floor makes no impact sound.
        if (Mathf.Abs(collisionForce.y) < 5f)
            return;
        lastImpactTime = Time.time;
        float speed = collisionForce.magnitude;
        if(speed > 0f && ballSound)
        {
            ballSound.Impact(speed);
        }
    }

    public float GetJumpRadius()
    {
        return jumpRadius;
    }
    public Transform GetCenterTransform()
    {
        return centerTransform;
    }

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
            return false;
        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);
        if (waterObjects != null)
        {
            // Water objects are disabled while the vehicle is optimized and enabled again when it
            // is not.
            for (int i = 0; i < waterObjects.Length; i++)
                waterObjects[i].enabled = !bIsOptimized;
        }
    }

    void OnDrawGizmos()
    {
        if (!centerTransform)
            return;
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(centerTransform.position, jumpRadius);
    }
}
