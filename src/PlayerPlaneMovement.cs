/*
 * Plane flight model that only the server simulates. On the server, FixedUpdate_Special either
 * applies the driver's latest input or, with no driver, decays the forward speed. Applying input
 * integrates a scalar forward speed, turns the body toward the input angles and writes the
 * rigidbody velocity. Each driven step packs speed, flap angles and flags into a
 * PlaneVisualsUpdate, applies it locally and sends it to observers, whose ClientPlaneVisualUpdate
 * replaces the same struct. Update_Special then animates flaps and propellers from that struct on
 * every peer. Water state reaches clients by RPC, driver changes swap rotation freezing and
 * physics material, and hard collisions on the server destroy the plane.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class PlayerPlaneMovement : PlayerVehicleAirMovement
{
    /// <summary>
    /// RPC ids assigned in RegisterRPCs; they must be registered before any SendRPC that uses them.
    /// </summary>
    private byte RPC_CLIENT_PLANE_VISUAL_UPDATE;
    private byte RPC_CLIENT_SET_IS_ON_WATER;

    public Action<float> onCurrentSpeedUpdated;
    public Action<bool> onIsOnWaterChanged;

    [SerializeField]
    private float forwardMaxSpeed = 50f;
    [SerializeField]
    private float reverseMaxSpeed = -20f;

    [SerializeField]
    private float liftSpeed = 20f;

    [SerializeField]
    private float accerationSpeed = 10f;

    [SerializeField]
    private float liftForce = 2f;
    [SerializeField]
    private float rotationSpeed = 1f;

    private const float LinecastGroundCheckDst = 5f;
    private const float PropellerSpeedMul = 100f;
    private const float DestoryForce = 40f;
    private const float SpeedChangeValue = 10f;

    [Header("Plane")]
    [SerializeField]
    private Transform[] propellerTransforms;
    [SerializeField]
    private Transform[] flapUpDownTransforms;
    [SerializeField]
    private Transform[] flapLeftRightTransforms;
    [SerializeField]
    private PhysicMaterial defaultPhysicsMaterial;
    [SerializeField]
    private PhysicMaterial enterPhysicsMaterial;
    [SerializeField]
    private Transform centerOfMassTransform;

    protected PlayerPlane playerPlane;
    protected PlayerPlaneInput playerPlaneInput;
    protected PlayerPlaneEffects playerPlaneEffects;
    protected PlayerPlaneSound playerPlaneSound;

    /// <summary>
    /// Forward speed along the plane's local forward axis, kept on the server only; negative values
    /// mean reverse. Clients read speed from visualsUpdate instead.
    /// </summary>
    private float currentSpeed = 0f;

    /// <summary>
    /// Ground raycast mask, which ends up as every layer except the plane's own and Ragdoll.
    /// </summary>
    private LayerMask layerMask;
    /// <summary>
    /// Layers whose impacts never destroy the plane.
    /// </summary>
    private LayerMask nonCollisionMask;

    private PlaneVisualsUpdate visualsUpdate;

    protected bool bIsOnWater = false;

    protected override void Awake()
    {
        base.Awake();

        // Sets the bits for the plane's own layer and for Ragdoll, then inverts them. For example,
        // own layer 9 and Ragdoll 10 give a mask with every bit set except 9 and 10.
        layerMask = 1 << gameObject.layer;
        layerMask |= 1 << LayerMask.NameToLayer("Ragdoll");
        nonCollisionMask = LayerMask.GetMask("Ragdoll", "DynamicObject");
        layerMask = ~layerMask;
        ResetPhysicsMaterial();

        // Set Center of Mass
        if (centerOfMassTransform && rigidbody)
        {
            // Rigidbody.centerOfMass is in rigidbody-local space, so the marker's localPosition
            // matches it when the marker is a direct child.
            rigidbody.centerOfMass = centerOfMassTransform.localPosition;
        }
    }

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_PLANE_VISUAL_UPDATE = networkObject.RegisterRPC(ClientPlaneVisualUpdate);
        RPC_CLIENT_SET_IS_ON_WATER = networkObject.RegisterRPC(ClientSetIsOnWater);
    }

    public override void NetworkPost(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        // Caches the sibling plane components and subscribes to driver changes; later steps expect
        // these references once NetworkPost has run.
        playerPlane = GetComponent<PlayerPlane>();
        playerPlane.onPlayerDriverChanged += OnPlayerDriverChanged;
        playerPlaneInput = playerPlane.GetPlayerPlaneInput();
        playerPlaneEffects = playerPlane.GetPlayerPlaneEffects();
        playerPlaneSound = playerPlane.GetPlayerPlaneSound();
    }

    protected override void OnEnteredWater(Water water)
    {
        base.OnEnteredWater(water);

        bIsOnWater = true;
        // Only the server broadcasts water state; clients receive it through ClientSetIsOnWater.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_IS_ON_WATER, true, HawkNetworking.RPCRecievers.Observers, bIsOnWater);
        }
    }

    protected override void OnExitedWater(Water water)
    {
        base.OnExitedWater(water);

        bIsOnWater = false;
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_IS_ON_WATER, true, HawkNetworking.RPCRecievers.Observers, bIsOnWater);
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
            return;

        // Clients never simulate here; they only receive visual updates.
        if (networkObject.IsServer() && playerPlaneInput)
        {
            if (playerPlane.GetDriverPlayerController())
            {
                SimulateVehicleInput(playerPlaneInput.GetLatestInput());
            }
            else
            {
                SimulateNoDriver();
            }
        }
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        if (bVehicleEnabled && networkObject.IsServer())
        {
            // Re-seeds speed from the body's actual forward velocity when the vehicle is
            // re-enabled, so a body moving 12 units/s forward resumes at currentSpeed 12 instead
            // of a stale value.
            currentSpeed = transform.InverseTransformDirection(rigidbody.velocity).z;
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();

        SimulateVisuals();
    }

    private void SimulateVehicleInput(PlaneInput input)
    {
        if (!rigidbody || !playerPlane || !playerPlane.GetDriverPlayerController())
        {
            return;
        }

        if (rigidbody.isKinematic)
        {
            return;
        }

        // Update latest acceleration
        visualsUpdate.bAccelerate = input.acceleration > 0.0;

        // Translation
        float accel = input.acceleration;
        // With no throttle, a braking input of 0.2 is applied against the direction of travel: at
        // speed 30, accerationSpeed 10 and a fixed step of 0.02 s, speed drops to 29.96 per step.
        if (Mathf.Approximately(input.acceleration, 0f) && !Mathf.Approximately(currentSpeed, 0f))
        {
            accel = -Mathf.Sign(currentSpeed) * 0.2f;
        }

        // Check if the plane is in water
        bool bInWater = IsInWater();
        // Only one branch runs per step. Deep water (at least 0.5) lerps speed toward 0, by 2% of
        // the remainder at a 0.02 s step. Speed beyond either limit is pulled back at 10 units/s.
        // Only within the limits is acceleration added, so one step can overshoot a limit and the
        // next one eases it back.
        if (GetDeepInWater() >= 0.5f)
        {
            // Force the plane to stop
            currentSpeed = Mathf.Lerp(currentSpeed, 0f, Time.fixedDeltaTime);
        }
        else if (currentSpeed < reverseMaxSpeed)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, reverseMaxSpeed, Time.fixedDeltaTime * SpeedChangeValue);
        }
        else if (currentSpeed > forwardMaxSpeed)
        {
            currentSpeed = Mathf.MoveTowards(currentSpeed, forwardMaxSpeed, Time.fixedDeltaTime * SpeedChangeValue);
        }
        else
        {
            currentSpeed += accel * accerationSpeed * Time.fixedDeltaTime;
        }

        // Check if the plane is on the ground
        bool bGround = false;
        RaycastHit hit;
        // The plane counts as grounded if anything on the masked layers lies within 5 units along
        // its local down axis.
        if (Physics.Raycast(transform.position, -transform.up, out hit, LinecastGroundCheckDst, layerMask))
        {
            bGround = true;
        }
        visualsUpdate.bIsGrounded = bGround;
        Debug.DrawRay(transform.position, -transform.up * LinecastGroundCheckDst, Color.white);

        // Rotation
        bool bFlight = currentSpeed >= liftSpeed;
        float zAngle = 0f;
        // Roll is applied only in the air and out of water, as the negated yaw error: heading 0
        // with a target of 30 gives zAngle -30, so the plane banks into the turn.
        if (!bGround && !bInWater)
        {
            zAngle = -Mathf.DeltaAngle(rigidbody.rotation.eulerAngles.y, input.yRotationAngle);
        }

        // Flap display angle is twice the pitch error: current pitch 10 and target 25 give 30.
        float upDownAngle = Mathf.DeltaAngle(rigidbody.rotation.eulerAngles.x, input.xRotationAngle) * 2f;
        float leftRightAngle = zAngle;
        float xAngle = 0f;
        // Below lift speed on the ground, pitch is levelled to 0; otherwise it follows the input,
        // with 0 to 90 clamped to 0 in water.
        if (!bGround || bFlight)
        {
            xAngle = input.xRotationAngle;
            
            if (bInWater && xAngle >= 0f && xAngle <= 90f)
            {
                // Prevent the plane from going up in water when bFlight = true
                xAngle = 0f;
            }
        }

        Quaternion targetRotation = Quaternion.Euler(xAngle, input.yRotationAngle, zAngle);

        // A Slerp factor of fixedDeltaTime * rotationSpeed covers a fixed fraction of the
        // remaining angle each step (2% at 0.02 s and speed 1), which gives an eased turn.
        rigidbody.MoveRotation(Quaternion.Slerp(rigidbody.rotation, targetRotation, Time.fixedDeltaTime * rotationSpeed));

        // Move the plane forward
        Vector3 vel = rigidbody.rotation * Vector3.forward * currentSpeed;
        // Clamp01 of a speed at or above liftSpeed is 1 whenever liftSpeed is at least 1, so the
        // upward term is just liftForce, for example +2 units/s.
        if (bFlight)
        {
            vel += Vector3.up * Mathf.Clamp01(currentSpeed) * liftForce;
        }
        else
        {
            // Below lift speed the existing vertical velocity is kept, so gravity still acts on y.
            vel.y = rigidbody.velocity.y;
        }
        // Velocity is overwritten each step, so any sideways velocity from physics is dropped
        // while a driver is present.
        rigidbody.velocity = vel;

        // Update visuals
        visualsUpdate.currentSpeed = currentSpeed;
        visualsUpdate.flapsUpDownAngle = upDownAngle;
        visualsUpdate.flapsLeftRightAngle = leftRightAngle;
        // Sent unreliably every driven fixed step; the next step's update covers a lost packet.
        ServerSendPlaneVisualUpdate();
    }

    /// <summary>
    /// Changes only the internal speed: it neither touches the rigidbody nor sends a visual update,
    /// so GetCurrentSpeed keeps the last sent value.
    /// </summary>
    private void SimulateNoDriver()
    {
        // Force plane to slow down
        if (!Mathf.Approximately(currentSpeed, 0f))
        {
            float accel = -Mathf.Sign(currentSpeed);
            currentSpeed += accel * accerationSpeed * Time.fixedDeltaTime;
        }
    }

    /// <summary>
    /// Runs on every peer each frame, driven only by the replicated visualsUpdate.
    /// </summary>
    private void SimulateVisuals()
    {
        float xAngle = visualsUpdate.flapsUpDownAngle;
        float zAngle = visualsUpdate.flapsLeftRightAngle;
        float speed = visualsUpdate.currentSpeed;

        // Update flap visuals
        Quaternion leftTargetRotation = Quaternion.Euler(xAngle, 180f, 0f);
        // The roll value turns the left-right flaps about their local y axis, offset by 180
        // degrees to match the up-down flaps' base orientation.
        Quaternion rightTargetRotation = Quaternion.Euler(0, zAngle + 180f, 0);

        foreach (var flap in flapUpDownTransforms)
        {
            // A factor of Time.deltaTime eases each flap a small fraction toward its target every
            // frame.
            flap.localRotation = Quaternion.Slerp(flap.localRotation, leftTargetRotation, Time.deltaTime);
        }
        foreach (var flap in flapLeftRightTransforms)
        {
            flap.localRotation = Quaternion.Slerp(flap.localRotation, rightTargetRotation, Time.deltaTime);
        }

        if (propellerTransforms != null)
        {
            // Update propeller transforms
            for (int i = 0; i < propellerTransforms.Length; i++)
            {
                // Spin in degrees per frame is speed × 100 × deltaTime: speed 30 at 0.016 s gives
                // 48 degrees.
                propellerTransforms[i].Rotate(Vector3.forward * speed * PropellerSpeedMul * Time.deltaTime);
            }
        }
    }

    private void ResetPhysicsMaterial()
    {
        SetPhysicsMaterial(defaultPhysicsMaterial);
    }

    /// <summary>
    /// GetComponentsInChildren without arguments skips inactive objects, so colliders on inactive
    /// children keep their material.
    /// </summary>
    private void SetPhysicsMaterial(PhysicMaterial physicMaterial)
    {
        foreach (var collider in GetComponentsInChildren<Collider>())
        {
            collider.sharedMaterial = physicMaterial;
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // Server only. The PlayerController becomes the bool parameter through Unity's
        // object-existence conversion, so a null or destroyed driver makes the plane not
        // driveable.
        if (networkObject != null && networkObject.IsServer())
        {
            // Check if we have a driver
            SetPlaneDriveable(currentDriver);
        }
    }

    /// <summary>
    /// With a driver, rotation is frozen so only MoveRotation turns the body. Without one, physics
    /// rotation returns and a zero speed and pitch is sent reliably so every client sees the stop.
    /// </summary>
    private void SetPlaneDriveable(bool bDriveable)
    {
        if (bDriveable)
        {
            if (rigidbody)
                rigidbody.freezeRotation = true;
            SetPhysicsMaterial(enterPhysicsMaterial);
        }
        else
        {
            if (rigidbody)
                rigidbody.freezeRotation = false;
            ResetPhysicsMaterial();

            visualsUpdate.currentSpeed = 0f;
            visualsUpdate.flapsUpDownAngle = 0f;
            ServerSendPlaneVisualUpdate(true);
        }
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer() || !rigidbody)
            return;

        // Scales the contact normal component-wise by the negated relative velocity and doubles
        // the magnitude. For example, normal (0,1,0) and relative velocity (0,-25,0) give 25 × 2 =
        // 50 ≥ 40, so the plane is destroyed unless the other object is on a Ragdoll or
        // DynamicObject layer.
        if (collision.contactCount > 0)
        {
            // Check if we're colliding harshly... destroy us if so
            if ((Vector3.Scale(collision.GetContact(0).normal, -collision.relativeVelocity)).magnitude * 2 >= DestoryForce)
            {
                if ((1 << collision.gameObject.layer & (int)nonCollisionMask) == 0)
                {
                    playerPlane?.DestroyGameObject();
                }
            }
        }
    }

    /// <summary>
    /// Called on the server when it sends an update and on clients when they receive one, so
    /// listeners and engine sound follow the same replicated speed.
    /// </summary>
    protected virtual void OnCurrentSpeedUpdated(float currentSpeed)
    {
        onCurrentSpeedUpdated?.Invoke(currentSpeed);

        if (playerPlaneSound)
        {
            playerPlaneSound.SetCurrentSpeedMPH(currentSpeed, visualsUpdate.bAccelerate);
        }
    }

    /// <summary>
    /// Clients return immediately. The server first applies the update locally, since it does not
    /// receive its own observer RPC here.
    /// </summary>
    private void ServerSendPlaneVisualUpdate(bool bReliable = false)
    {
        if (!networkObject.IsServer())
            return;

        OnCurrentSpeedUpdated(GetCurrentSpeed());

        if (bReliable)
            networkObject.SendRPC(RPC_CLIENT_PLANE_VISUAL_UPDATE, HawkNetworking.RPCRecievers.Observers, visualsUpdate.SerializeNonAlloc());
        else
            networkObject.SendRPCUnreliable(RPC_CLIENT_PLANE_VISUAL_UPDATE, HawkNetworking.RPCRecievers.Observers, visualsUpdate.SerializeNonAlloc());
    }

    private void ClientSetIsOnWater(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        bIsOnWater = reader.ReadBoolean();
        onIsOnWaterChanged?.Invoke(bIsOnWater);
    }

    protected virtual void ClientPlaneVisualUpdate(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Replaces the whole struct with the payload written by SerializeNonAlloc on the server.
        visualsUpdate = visualsUpdate.Deserialize(reader.ReadBytesAndSize());

        OnCurrentSpeedUpdated(GetCurrentSpeed());
    }

    public bool IsOnWater()
    {
        return bIsOnWater;
    }

    /// <summary>
    /// New limits take effect on the next server step; a speed already beyond them is eased back at
    /// 10 units/s, not clipped.
    /// </summary>
    public void SetForwardMaxSpeed(float forwardMaxSpeed)
    {
        this.forwardMaxSpeed = forwardMaxSpeed;
    }

    public void SetReverseMaxSpeed(float reverseMaxSpeed)
    {
        this.reverseMaxSpeed = reverseMaxSpeed;
    }

    public void SetLiftSpeed(float liftSpeed)
    {
        this.liftSpeed = liftSpeed;
    }

    public void SetAccerationSpeed(float accerationSpeed)
    {
        this.accerationSpeed = accerationSpeed;
    }

    public void SetLiftForce(float liftForce)
    {
        this.liftForce = liftForce;
    }

    /// <summary>
    /// Returns the last sent or received visual speed, not the server's internal currentSpeed, so
    /// decay without a driver is not reflected.
    /// </summary>
    public float GetCurrentSpeed()
    {
        return visualsUpdate.currentSpeed;
    }

    public PlaneVisualsUpdate GetPlaneVisualsUpdate()
    {
        return visualsUpdate;
    }
}
