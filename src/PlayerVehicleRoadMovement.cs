/*
 * Drives a wheel-collider vehicle and keeps every peer's view of it in step. On the server,
 * FixedUpdate_Special feeds the driver's latest input through SimulateVehicleInput into
 * UpdateWheels, which sets steer, motor and brake torque and friction, and records speed, steer,
 * flags, wheel positions and skid state in one shared VehicleUpdate. About ten times a second
 * ServerVehicleUpdate serializes that object on a worker thread and sends it unreliably to
 * non-server peers, and clients deserialize into the same object to drive wheel animation, lights,
 * smoke and sound. The flag bThreadReady lets only one serialize or deserialize run at a time.
 * Collisions that pass a few filters raise a crash event, and effects plus a crash RPC are limited
 * to one per 0.5 seconds.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PlayerVehicleRoadMovement : PlayerVehicleLandMovement
{
    private const float NetVehicleUpdate = 0.1f;//send over network 10 times a second
    private const float MinHill = 5f;//Min angle of ground to apply boost starting power
    private const float HillStartForce = 10f;//Force to apply when starting on a hill
    /// <summary>
    /// Used twice in UpdateWheels: the hill start push only applies below this speed, and only when
    /// the top speed is at least this high.
    /// </summary>
    private const float HillMaxBoostMPH = 25f;
    private const float SlowTurningAtMPH = 100f;//@100mph we start disabling turning
    private const float CrashInterval = 0.5f;//Only send crash message every 0.5 seconds
    /// <summary>
    /// A grounded wheel counts as skidding only when the absolute sideways slip of its WheelHit
    /// reaches this value and the car is fast enough or the handbrake is on.
    /// </summary>
    private const float SidewaysSlipSkid = 0.12f;
    /// <summary>
    /// Seconds between the downward raycasts that pick the current wobbly surface.
    /// </summary>
    private const float SurfaceUpdateInterval = 0.2f;
    private const float SkidMinSpeed = 30f;//Must be in faster than this speed for skidding
    private const float NonPlayerVehicleVisualUpdateInterval = 0.1f;//Place a limit on the wheel calculations

    public delegate void VehicleAccelerate(Rigidbody rigidbody, float accelerate);
    /// <summary>
    /// Invoked first in UpdateWheels with the raw acceleration input, before any torque is set.
    /// </summary>
    public VehicleAccelerate onAccelerate;
    public delegate void VehicleUpdateWheels(float acceleration, float steeringRaw, bool bForceBrake = false);
    public VehicleUpdateWheels onUpdateWheels;
    public delegate void VehiclePreSimulate(ref VehicleRoadInput input);
    /// <summary>
    /// Receives the input by ref, so a subscriber can rewrite it before it is stored in
    /// previousInput and applied to the wheels.
    /// </summary>
    public VehiclePreSimulate onPreSimulate;
    public delegate void VehicleCrashEvent(ContactPoint point, float impactForce);
    /// <summary>
    /// Fires on every collision that passes the crash filters, before the CrashInterval limit is
    /// checked, so it can fire more often than the crash effects.
    /// </summary>
    public VehicleCrashEvent onServerCrashEvent;

    #region MonoBehaviours
    [Tooltip("Maximum steering angle of the wheels")]
    [SerializeField]
    private float maxAngle = 30f;
    [Tooltip("Maximum torque applied to the driving wheels")]
    [SerializeField]
    private float maxTorque = 900f;
    [Tooltip("Maximum brake torque applied to the driving wheels")]
    [SerializeField]
    private float brakeTorque = 30000f;
    [SerializeField]
    private float topSpeedMph = 100f;
    [Tooltip("The Force to apply downwards so that car stays on track!")]
    [SerializeField]
    private float downForce = 100f;
    [SerializeField]
    private bool bAutoBreaks = true;
    [SerializeField]
    private float wheelStiffness = 2f;
    [SerializeField]
    private float forwardAsymptoteValue = 0.8f;
    [SerializeField]
    private float sidewayAsymptoteValue = 0.7f;
    [SerializeField]
    private float skidWidthMultipler = 1f;
    [Header("Vehicle Movement Settings")]
    [SerializeField]
    private List<AxleInfo> axleInfos;
    [SerializeField]
    private Transform centerOfMassTransform;

    [Header("Visuals")]
    [SerializeField]
    private ParticleSystem[] ps_accelerationSmokes;
    [SerializeField]
    private BaseParticle crashStaticParticlePrefab;
    [SerializeField]
    private BaseParticle crashVehicleParticlePrefab;
    [SerializeField]
    private TrailRenderer trailSkidPrefab;

    /// <summary>
    /// Taken from the first wheel's visual child in Setup and reapplied to every wheel's rotation
    /// so visuals keep their modelled orientation.
    /// </summary>
    private Quaternion visualWheelOffset;
    #endregion

    #region Protected/Private Properties
    private PlayerVehicleRoad playerVehicleRoad;
    private PlayerVehicleRoadSound playerVehicleSound;
    private IVehicleRoadInput playerInput;
    /// <summary>
    /// When false, FixedUpdate_Special stops applying driver input; SetFixedUpdate and Reset change
    /// it.
    /// </summary>
    private bool bFixedUpdate = true;
    private PlayerVehicleRoadLight playerVehicleRoadLight;
    #endregion

    /// <summary>
    /// The single state object shared by server and clients: the server fills and serializes it,
    /// clients deserialize into it, and visuals, lights and sound read it.
    /// </summary>
    private VehicleUpdate currentVehicleUpdate;
    private float lastVehicleUpdateTime;
    /// <summary>
    /// Clients leave wheel visuals alone until the first update has arrived.
    /// </summary>
    private bool bRecievedVehicleUpdate;
    /// <summary>
    /// Either 1 or -1; it flips the direction of the spin that clients draw on the wheels.
    /// </summary>
    private float localWheelForward;
    /// <summary>
    /// UpdateVisuals on a client stops once more than a second has passed since this time.
    /// </summary>
    private float lastVehicleUpdateRecievedTime;
    /// <summary>
    /// Set when acceleration, brake or reverse state changes, so a send happens even if the car is
    /// slow and has no driver.
    /// </summary>
    private bool bVehicleUpdateDirty;

    private float lastSurfaceUpdateTime;
    private WobblySurface currentWobblySurface;
    /// <summary>
    /// Displacements touched in the last check; comparing with touchingDisplacements decides which
    /// get enter and which get exit calls.
    /// </summary>
    private List<MeshGroundDisplacement> previousDisplacements = new List<MeshGroundDisplacement>(2);
    private List<MeshGroundDisplacement> touchingDisplacements = new List<MeshGroundDisplacement>(2);

    /// <summary>
    /// Static and shared by every vehicle; zero means not yet built, so the first Awake builds it
    /// once.
    /// </summary>
    private static int CrashMask = 0;
    /// <summary>
    /// Loaded lazily once and shared by every wheel's fallback sphere collider.
    /// </summary>
    private static PhysicMaterial NoDriverWheelMaterial;

    /// <summary>
    /// Time of the last crash that produced effects and an RPC.
    /// </summary>
    private float crashTime;
    /// <summary>
    /// Captured in Awake; SetTopSpeedMPH can never raise the top speed above it.
    /// </summary>
    private float defaultTopSpeedMph;
    /// <summary>
    /// Time of the last throttled visual refresh; it is also refreshed on frames where a driver
    /// forces an update.
    /// </summary>
    private float nonPlayerVehicleUpdateTime = 0;

    /// <summary>
    /// The last input after onPreSimulate ran; IsReversing reads it.
    /// </summary>
    private VehicleRoadInput previousInput;

    /// <summary>
    /// Allocated on first use with two slots per axle; each trail is made the first time its wheel
    /// skids.
    /// </summary>
    private TrailRenderer[] skidTrails = null;

    private bool bSetup = false;

    private bool bPreviousGrounded = true;


    private bool bSmoothWheelsOverride;

    /// <summary>
    /// Shared by both directions: false while a background serialize or deserialize is running, and
    /// the next send or receive is dropped until its callback sets it back.
    /// </summary>
    private bool bThreadReady = true;
    private OnThreadSerialized serializeVehicleUpdateCallback;
    private OnThreadDeserialized deserializeVehicleUpdateCallback;

    /// <summary>
    /// The stiffness actually written to the friction curves, moved toward the chosen stiffness
    /// each UpdateWheels call.
    /// </summary>
    private float wheelStiffnessTarget;
    /// <summary>
    /// Multiplies motor torque in UpdateWheels; 1 leaves it unchanged and 0.5 halves it.
    /// </summary>
    private float damageSpeedMul = 1f;
    /// <summary>
    /// Limits how often wheels probe for mesh displacements while touching none.
    /// </summary>
    private float lastMeshGroundDisplacementCheck = 0f;
    /// <summary>
    /// Spin angle in degrees that clients accumulate to turn the wheels, since the server sends no
    /// rotation.
    /// </summary>
    private float localWheelSpin;

    #region RPCS
    /// <summary>
    /// Ids returned by RegisterRPC in RegisterRPCs, used to send and to match incoming calls.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_VEHICLE;
    private byte RPC_CLIENT_CRASH;
    #endregion

    public PlayerVehicleRoadMovement() : base()
    {
        // Method groups are turned into delegates once here, so each send or receive passes the
        // same instance and does not allocate a new one.
        serializeVehicleUpdateCallback = OnSerializeVehicleUpdate;
        deserializeVehicleUpdateCallback = OnDeserializedVehicleUpdate;
    }

    protected override void Awake()
    {
        base.Awake();
        // Builds the static mask on the first Awake only; the mask covers every layer except
        // Ragdoll.
        if (CrashMask == 0)
        {
            CrashMask = ~(LayerMask.GetMask("Ragdoll"));
        }

        playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
        // Copied before anything can change topSpeedMph, so it holds the inspector value.
        defaultTopSpeedMph = topSpeedMph;
        currentVehicleUpdate = new VehicleUpdate(this);
        if (playerVehicleRoad)
        {
            // Only the driver leaving matters (see OnPlayerDriverChanged); engine events drive
            // smoke and skid trails.
            playerVehicleRoad.onPlayerDriverChanged += OnPlayerDriverChanged;
            playerVehicleRoad.onEngineOn.AddCallback(OnEngineOn);
            playerVehicleRoad.onEngineOff.AddCallback(OnEngineOff);
        }
    }

    private void Setup()
    {
        // Setup can be reached many times through OnVehicleEnabledChanged, but it gathers
        // components only once.
        if (bSetup)
        {
            return;
        }

        bSetup = true;
        rigidbody = GetComponent<Rigidbody>();
        playerInput = GetComponent<IVehicleRoadInput>();
        playerVehicleSound = GetComponent<PlayerVehicleRoadSound>();
        playerVehicleRoadLight = GetComponent<PlayerVehicleRoadLight>();

        if (centerOfMassTransform)
        {
            rigidbody.centerOfMass = centerOfMassTransform.localPosition;
        }
        if (axleInfos.Count > 0)
        {
            visualWheelOffset = axleInfos[0].leftWheel.transform.GetChild(0).localRotation;
            // Compares the vehicle's right axis with the wheel's right axis; a wheel whose right
            // axis points the other way gives -1, which reverses the spin direction drawn on
            // clients.
            localWheelForward = Vector3.Dot(this.transform.right, axleInfos[0].leftWheel.transform.right) >= 0f ? 1f : -1f;
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Registration order sets the ids, so every peer must register these two in the same order
        // after the base RPCs.
        RPC_CLIENT_UPDATE_VEHICLE = networkObject.RegisterRPC(ClientRoadVehicleUpdate);
        RPC_CLIENT_CRASH = networkObject.RegisterRPC(ClientCrash);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // Uses the default forced mode, so even a client snaps its wheel visuals to the collider
        // poses once at network start.
        UpdateWheelVisuals();
    }

    /// <summary>
    /// Fixed Update for calculating wheel rotation and forces
    /// </summary>
    protected override void FixedUpdate_Special()
    {
        // Only the server applies input, and only while a driver sits in the vehicle and input
        // simulation is on; clients never drive wheel physics here.
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer() && bFixedUpdate && playerVehicleRoad.GetDriverPlayerController())
        {
            SimulateVehicleInput(playerInput.GetLatestInput());
        }
    }

    private void StickToTheGround()
    {
        // Push the car down so it doesn't hop when going around corners
        if (!rigidbody)
        {
            return;
        }
        float currentSpeed = rigidbody.velocity.magnitude;
        // Below 0.1 m/s no down force is added, so a parked car is not pressed into the ground.
        if (currentSpeed >= 0.1f)
        {
            // This speed is in metres per second. Downforce grows linearly
            // with speed, so 10 m/s with a downForce of 100 adds 1000 N downward.
            rigidbody.AddForce(-transform.up * downForce * currentSpeed);
        }
    }

    #region PlayerActions
    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        // A new or changed driver needs nothing here; only an empty seat stops the car.
        if (currentDriver == null)
        {
            //No driver, so we need to stop the car 
            OnNoDriver();
        }
    }

    #endregion

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);
        // Setup runs here because enabling or disabling the vehicle can be the first call that
        // needs the cached components.
        Setup();
        foreach (AxleInfo axleInfo in axleInfos)
        {

            HandleEnabledWheel(axleInfo.leftWheel, bVehicleEnabled);
            HandleEnabledWheel(axleInfo.rightWheel, bVehicleEnabled);
        }

        // Not forced, so only the server reads the colliders, and mesh displacements are not
        // probed during the switch.
        UpdateWheelVisuals(false, false);
    }

    private void HandleEnabledWheel(WheelCollider collider, bool bEnabled)
    {
        // Missing wheels and wheels whose objects are inactive are left untouched.
        if (!collider || !collider.gameObject.activeInHierarchy)
        {
            return;
        }

        // The wheel collider and the sphere on its visual child swap roles: one is enabled while
        // the other is disabled.
        collider.enabled = bEnabled;

        if (!NoDriverWheelMaterial)
        {
            NoDriverWheelMaterial = Resources.Load<PhysicMaterial>("PhysicsMaterial/Vehicle/WheelNoDriver");
        }

        Transform colliderTransform = collider.transform.GetChild(0);
        SphereCollider sphereCollider = colliderTransform.GetComponent<SphereCollider>();
        if (!sphereCollider)
        {
            sphereCollider = colliderTransform.gameObject.AddComponent<SphereCollider>();
            // A newly added sphere is enlarged by 5 percent, so a radius of 0.4 becomes 0.42.
            sphereCollider.radius += sphereCollider.radius * 0.05f;
        }

        if (sphereCollider)
        {
            sphereCollider.sharedMaterial = NoDriverWheelMaterial;
            sphereCollider.enabled = !bEnabled;
        }

        // Runs once per enabled wheel; VelocityChange makes the upward kick independent of the
        // vehicle's mass, and applying it at the wheel position also adds torque.
        if (bEnabled && rigidbody)
        {
            //Fix for physics jittering
            rigidbody.AddForceAtPosition(Vector3.up * 1f, collider.transform.position, ForceMode.VelocityChange);
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();
        if (networkObject == null)
        {
            return;
        }

        // Only the server produces and sends updates; every peer then refreshes its visuals.
        if (networkObject.IsServer())
        {
            ServerVehicleUpdate();
        }

        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        bool bIsServer = networkObject.IsServer();
        // On a client, visuals freeze after one second without a server update.
        if (!bIsServer && Time.time - lastVehicleUpdateRecievedTime > 1f)
        {
            //Don't update visuals unless we have recieved updates from the server
            return;
        }
        else if (bIsServer && rigidbody.velocity.magnitude <= 0.1f)
        {
            // On the server a nearly still car (0.1 m/s or less) skips visual work entirely.
            return;
        }

        // Driven cars and the smooth-wheels override refresh every frame; others refresh at most
        // every 0.1 seconds.
        if (playerVehicle.GetDriverPlayerController() || bSmoothWheelsOverride || Time.time - nonPlayerVehicleUpdateTime >= NonPlayerVehicleVisualUpdateInterval)
        {
            nonPlayerVehicleUpdateTime = Time.time;
            UpdateWheelVisuals(false);
            UpdateSkidTrails();
            UpdateWobblySurfaceMaterial();
        }
    }



    private void UpdateWobblySurfaceMaterial()
    {
        // The raycast starts 0.1 m above the origin, reaches 5 m down, hits all layers and ignores
        // triggers; on a miss the previous surface is kept.
        if (Time.time - lastSurfaceUpdateTime >= SurfaceUpdateInterval)
        {
            lastSurfaceUpdateTime = Time.time;
            //Wobbly vehicles need to know about the surface they are on
            if (Physics.Raycast(transform.position + new Vector3(0f, 0.1f, 0f), Vector3.down, out RaycastHit hit, 5f, Int32.MaxValue, QueryTriggerInteraction.Ignore))
            {
                // Terrain gets its surface from the terrain layer under the vehicle; other
                // colliders use their WobblySurfaceMaterial or fall back to General.
                if (hit.collider.TryGetComponent(out Terrain terrain))
                {
                    //Treat terrain as a general surface for now
                    TerrainLayer layer = WobblyTerrainSurfaceMaterial.GetTerrainLayer(terrain, transform.position);
                    currentWobblySurface = TerrainLayerSurfaceManager.Instance.GetWobblySurface(layer);
                }
                else if (hit.collider.TryGetComponent(out WobblySurfaceMaterial wobblySurfaceMaterial))
                {
                    currentWobblySurface = wobblySurfaceMaterial.GetWobblySurface();
                }
                else
                {
                    //General surface
                    currentWobblySurface = WobblySurface.General;
                }
            }
        }
    }

    private void UpdateSkidTrails()
    {
        if (!trailSkidPrefab || !playerVehicleRoad)
        {
            return;
        }

        bool bIsSkidding = false;
        // The change is measured against the previous frame before it is overwritten, so a landing
        // is noticed only on the frame it happens.
        bool bGroundedChanged = bPreviousGrounded != currentVehicleUpdate.bIsGrounded;
        bPreviousGrounded = currentVehicleUpdate.bIsGrounded;

        if (skidTrails == null)
        {
            // Sized from the axle count while the loop below runs over wheelSkidding, so the two
            // lengths must agree.
            skidTrails = new TrailRenderer[axleInfos.Count * 2];
        }

        for (int i = 0; i < currentVehicleUpdate.wheelSkidding.Length; i++)
        {
            TrailRenderer trailRenderer = skidTrails[i];
            // Trails appear only when the wheel is flagged as skidding and the engine is running;
            // otherwise an existing trail stops emitting but is kept.
            if (currentVehicleUpdate.wheelSkidding[i] && playerVehicleRoad.IsEngineOn())
            {

                //Auto add skids for all wheel colliders
                AxleInfo axleInfo = axleInfos[i / 2];
                // Even slots are left wheels and odd slots right wheels, so slot 3 is the right
                // wheel of axle 1.
                WheelCollider wheelCollider = i % 2 == 0 ? axleInfo.leftWheel : axleInfo.rightWheel;

                if (trailRenderer == null && wheelCollider)
                {
                    Quaternion rotation = Quaternion.AngleAxis(90f, Vector3.right);
                    Transform wheelTransform = wheelCollider.transform.GetChild(0);
                    // The trail is parented to the wheel collider and placed 0.03 m above the
                    // tyre's lowest point, then turned 90 degrees about its x axis.
                    skidTrails[i] = trailRenderer = Instantiate(trailSkidPrefab, wheelTransform.position + Vector3.down * (wheelCollider.radius - 0.03f), wheelCollider.transform.rotation, wheelCollider.transform);
                    trailRenderer.transform.localRotation *= rotation;
                    if (trailRenderer != null)
                    {
                        trailRenderer.widthMultiplier = skidWidthMultipler;
                    }
                }

                if (trailRenderer != null && wheelCollider)
                {
                    Transform wheelTransform = wheelCollider.transform.GetChild(0);
                    // Repositioned each refresh because the visual wheel moves with suspension
                    // while the collider transform does not.
                    trailRenderer.transform.position = wheelTransform.position + Vector3.down * (wheelCollider.radius - 0.03f);
                    trailRenderer.emitting = true;
                    bIsSkidding |= true;
                }
            }
            else if (trailRenderer != null)
            {
                trailRenderer.emitting = false;
                bIsSkidding |= false;
            }
        }

        // The skid sound follows the combined skid state; the ground-hit sound plays only when the
        // car goes from airborne to grounded.
        if (playerVehicleSound)
        {
            playerVehicleSound.SetSkidding(bIsSkidding, currentWobblySurface);
            if (bGroundedChanged)
            {
                if (currentVehicleUpdate.bIsGrounded)
                {
                    playerVehicleSound.PlayVehicleSkidGround(currentWobblySurface);
                }
            }
        }
    }

    private void ServerVehicleUpdate()
    {
        // When a previous serialize is still running, this frame's send is skipped.
        if (!networkObject.IsServer() || !bThreadReady)
        {
            return;
        }

        float currentSpeedMph = GetCurrentSpeed();
        // Signed fraction of top speed, for example 50 mph with a top speed of 100 gives 0.5 and
        // reversing at 20 mph gives -0.2.
        currentVehicleUpdate.currentSpeedInput = currentSpeedMph / topSpeedMph;

        if (!bVehicleUpdateDirty)
        {
            // The cast truncates toward zero, so only forward speeds of at least 1 mph mark the
            // update dirty; reversing does not, though a present driver still sends.
            bVehicleUpdateDirty = (int)currentSpeedMph > 0;
        }
        if (bVehicleUpdateDirty || playerVehicleRoad.GetDriverPlayerController())
        {
            bVehicleUpdateDirty = false;
            // Sending is limited to one per NetVehicleUpdate seconds, whatever triggered it.
            if (Time.time - lastVehicleUpdateTime >= NetVehicleUpdate)
            {
                lastVehicleUpdateTime = Time.time;
                //Update other clients
                if (playerVehicleSound)
                {
                    // The server's own engine sound is updated at the same rate as the network
                    // send.
                    playerVehicleSound.SetCurrentSpeedMPH(currentSpeedMph, currentVehicleUpdate.bAccelerate);
                }
                // Cleared before the background serialize starts; OnSerializeVehicleUpdate sets it
                // again.
                bThreadReady = false;
                SerializerDeserializerExtensions.SerializeThread(currentVehicleUpdate, serializeVehicleUpdateCallback, true);
            }
        }
    }

    private void OnSerializeVehicleUpdate(ArraySegment<byte> data)
    {
        // The callback can arrive after the component is destroyed; Unity's object comparison then
        // fails and nothing is sent.
        if (this)
        {
            bThreadReady = true;
            //Send serialized data over network
            networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_VEHICLE, RPCRecievers.NonServer,
                data);
        }
    }

    public void SimulateVehicleInput(VehicleRoadInput input)
    {
        // Order matters: the hook may change the input, and that changed input is what is stored,
        // honked, applied to the wheels and passed to OnSimulateVehicleInput.
        onPreSimulate?.Invoke(ref input);
        previousInput = input;
        if (playerVehicleRoad != null)
        {
            playerVehicleRoad.Horn(input.bHorn, false);
        }
        UpdateWheels(input.acceleration, input.steering, input.bHandbrake);

        OnSimulateVehicleInput(input);
    }

    /// <summary>
    /// Empty virtual called last in SimulateVehicleInput with the input as applied.
    /// </summary>
    protected virtual void OnSimulateVehicleInput(VehicleRoadInput input)
    {
    }

    public void UpdateWheels(float acceleration, float steeringRaw, bool bHandBrake = false)
    {
        // Signed mph on the server, as shown in GetCurrentSpeed.
        float currentSpeedMph = GetCurrentSpeed();

        onAccelerate?.Invoke(rigidbody, acceleration);

        //@100mph start disabling steering
        float speedLimit = Mathf.Clamp(1 - Mathf.Abs(currentSpeedMph) / SlowTurningAtMPH, 0.2f, 1f);

        // For example full throttle with maxTorque 900 and a damage multiplier of 0.5 gives 450.
        float motor = maxTorque * acceleration * damageSpeedMul;

        if (Mathf.Abs(currentSpeedMph) <= HillMaxBoostMPH && Mathf.Abs(motor) > 1f && !bHandBrake)
        {
            // The tilt is the angle between world up and the car's up; at 5 degrees or more the
            // car is pushed at 10 m/s² along its forward axis in the motor's direction.
            if (topSpeedMph >= HillMaxBoostMPH && Mathf.Abs(Vector3.Angle(Vector3.up, transform.up)) >= MinHill)
            {
                //Try to start up easily when on a hill
                rigidbody.AddForce(transform.forward * HillStartForce * Mathf.Sign(motor), ForceMode.Acceleration);
            }
        }

        // With the defaults, full lock at 50 mph gives 0.5 × 1 × 30 = 15 degrees.
        float steering = (speedLimit * steeringRaw) * maxAngle;
        // The raw input is stored, not the speed-limited angle, so clients draw steering without
        // the high-speed reduction.
        currentVehicleUpdate.currentSteer = steeringRaw;

        bool oldAccelerate = currentVehicleUpdate.bAccelerate;
        // Reverse throttle leaves this false; a change in either direction marks the update dirty.
        currentVehicleUpdate.bAccelerate = motor > 0.01f;
        if (oldAccelerate != currentVehicleUpdate.bAccelerate)
        {
            bVehicleUpdateDirty = true;
        }

        //We want to break
        bool bBrake = (Mathf.Abs(currentSpeedMph) < 0.1f && Mathf.Approximately(acceleration, 0)) ||
            Mathf.Sign(motor) != Mathf.Sign(currentSpeedMph + acceleration);
        bool revDirection = currentSpeedMph < -0.1f;
        if (currentVehicleUpdate.bAccelerate)
        {
            EnableAccelerationSmoke();
        }
        else
        {
            DisableAccelerationSmoke();
        }

        float currentTopSpeedMph = topSpeedMph;
        // In water the ceiling is a fifth of the top speed, so 100 mph becomes 20 mph.
        if (IsInWater())
        {
            //Limit Top Speed in water
            currentTopSpeedMph = topSpeedMph * 0.2f;
        }
        // At the ceiling in either direction the motor is cut but brakes are not applied, so the
        // car coasts.
        if (Mathf.Abs(currentSpeedMph) >= currentTopSpeedMph)
        {
            //Stop accelerating when at top speed
            motor = 0f;
        }

        currentVehicleUpdate.bHandBrake = bHandBrake;

        float stiffness;
        if (bHandBrake)
        {
            stiffness = 0.5f;
        }
        else
        {
            // Without the handbrake, stiffness snaps back to full immediately. With the handbrake,
            // it eases down toward 0.5 at 10 per second.
            stiffness = wheelStiffnessTarget = wheelStiffness;
        }

        // With a fixed step of 0.02 s the value moves at most 0.2 per call, so dropping from 2 to
        // 0.5 takes 8 calls.
        wheelStiffnessTarget = Mathf.MoveTowards(wheelStiffnessTarget, stiffness, Time.fixedDeltaTime * 10f);

        //Spin the wheels
        foreach (AxleInfo axleInfo in axleInfos)
        {
            if (axleInfo.bSteering)
            {
                // Both wheels of an axle get the same angle; inverted axles turn the opposite way
                // to the steered front.
                float steerAngle = (axleInfo.bInvertSteering ? -1 : 1) * steering;
                axleInfo.leftWheel.steerAngle = steerAngle;
                axleInfo.rightWheel.steerAngle = steerAngle;
            }



            // Axles without the handbrake flag fall through to the auto-brake or drive branches
            // even while the handbrake is held.
            if (bHandBrake && axleInfo.bHandbrake)
            {
                axleInfo.leftWheel.brakeTorque = 10000f;
                axleInfo.rightWheel.brakeTorque = 10000f;
            }
            else if (bBrake && bAutoBreaks)
            {
                axleInfo.leftWheel.brakeTorque = brakeTorque;
                axleInfo.rightWheel.brakeTorque = brakeTorque;
                // Braking zeroes motor torque only on driven axles; undriven axles keep whatever
                // torque they had.
                if (axleInfo.bMotor)
                {
                    axleInfo.leftWheel.motorTorque = 0;
                    axleInfo.rightWheel.motorTorque = 0;
                }
            }
            else
            {
                axleInfo.leftWheel.brakeTorque = 0f;
                axleInfo.rightWheel.brakeTorque = 0f;
                if (axleInfo.bMotor)
                {
                    if (axleInfo.leftWheel.isGrounded)
                    {
                        axleInfo.leftWheel.motorTorque = motor;
                    }
                    else
                    {
                        //Apply reverse torque if not on the grounded
                        float val = Mathf.Sign(axleInfo.leftWheel.rpm);
                        axleInfo.leftWheel.motorTorque = -val * motor;
                    }
                    if (axleInfo.rightWheel.isGrounded)
                    {
                        axleInfo.rightWheel.motorTorque = motor;
                    }
                    else
                    {
                        //Apply reverse torque if not on the grounded
                        float val = Mathf.Sign(axleInfo.rightWheel.rpm);
                        axleInfo.rightWheel.motorTorque = -val * motor;
                    }
                }
            }

            // WheelFrictionCurve is a struct, so the curve is copied, changed and assigned back;
            // editing the copy alone would not reach the wheel.
            WheelFrictionCurve sidewaysFriction = axleInfo.leftWheel.sidewaysFriction;
            WheelFrictionCurve forwardFriction = axleInfo.leftWheel.forwardFriction;

            sidewaysFriction.stiffness = wheelStiffnessTarget;
            sidewaysFriction.asymptoteValue = sidewayAsymptoteValue;
            forwardFriction.stiffness = wheelStiffnessTarget;
            forwardFriction.asymptoteValue = forwardAsymptoteValue;

            axleInfo.leftWheel.sidewaysFriction = sidewaysFriction;
            axleInfo.leftWheel.forwardFriction = forwardFriction;

            sidewaysFriction = axleInfo.rightWheel.sidewaysFriction;
            forwardFriction = axleInfo.rightWheel.forwardFriction;

            sidewaysFriction.stiffness = wheelStiffnessTarget;
            sidewaysFriction.asymptoteValue = sidewayAsymptoteValue;
            forwardFriction.stiffness = wheelStiffnessTarget;
            forwardFriction.asymptoteValue = forwardAsymptoteValue;

            axleInfo.rightWheel.sidewaysFriction = sidewaysFriction;
            axleInfo.rightWheel.forwardFriction = forwardFriction;
        }

        // With the engine off no change is recorded, so the lights and beeping update once the
        // engine is running and the state still differs.
        bool bBrakeLightChanged = currentVehicleUpdate.bBrakeLight != bBrake && playerVehicleRoad.IsEngineOn();
        bool bReverseLightChanged = currentVehicleUpdate.bReverse != revDirection && playerVehicleRoad.IsEngineOn();
        if (bBrakeLightChanged || bReverseLightChanged)
        {
            if (playerVehicleRoadLight)
            {
                // On the server the brake lights are always told the engine is on, since a change
                // only gets here with the engine running.
                playerVehicleRoadLight.SetBrakeLights(bBrake, true);
                playerVehicleRoadLight.SetReverseLights(revDirection);
            }
            if (playerVehicleSound)
            {
                playerVehicleSound.SetReverseBeeping(revDirection);
            }
            currentVehicleUpdate.bBrakeLight = bBrake;
            currentVehicleUpdate.bReverse = revDirection;
            bVehicleUpdateDirty = true;
        }

        // Down force is added on every call, after the wheel setup.
        StickToTheGround();
        onUpdateWheels?.Invoke(acceleration, steeringRaw, bHandBrake);
    }

    /// <summary>
    /// Called when the driver exits
    /// </summary>
    private void OnNoDriver()
    {
        // Only driven axles are changed: motor torque drops to zero and brakes are either applied
        // or released, so with auto-brakes off the car can roll away.
        foreach (AxleInfo axleInfo in axleInfos)
        {
            if (axleInfo.bMotor)
            {
                axleInfo.leftWheel.motorTorque = 0;
                axleInfo.rightWheel.motorTorque = 0;
                if (bAutoBreaks)
                {
                    axleInfo.leftWheel.brakeTorque = brakeTorque;
                    axleInfo.rightWheel.brakeTorque = brakeTorque;
                }
                else
                {
                    axleInfo.leftWheel.brakeTorque = 0;
                    axleInfo.rightWheel.brakeTorque = 0;
                }
            }
        }
        DisableAccelerationSmoke();
    }

    private void UpdateWheelVisuals(bool bForceCalculate = true, bool bCalculateDisplacements = true)
    {
        // The server, or any caller that forces it, reads wheel colliders; other peers interpolate
        // toward the last received state instead.
        if ((networkObject != null && networkObject.IsServer()) || bForceCalculate)
        {
            bool wheelGrounded = false;
            int index = 0;
            // Speed here is signed, so Mathf.Abs makes fast reversing count as well; the handbrake
            // alone is enough.
            bool bIsSkidding = Mathf.Abs(GetCurrentSpeed()) >= SkidMinSpeed || currentVehicleUpdate.bHandBrake;
            bool isDrivingThroughThickSurface = false;
            WobblySurface wobblySurface = WobblySurface.General;
            foreach (AxleInfo axleInfo in axleInfos)
            {
                // A disabled left wheel skips its whole axle, and the slot index advances only for
                // axles handled here.
                if (axleInfo.leftWheel.enabled)
                {
                    ApplyLocalPositionToVisuals(axleInfo.leftWheel, out Transform leftWheelTransform);
                    ApplyLocalPositionToVisuals(axleInfo.rightWheel, out Transform rightWheelTransform);
                    touchingDisplacements.Clear();

                    // While any displacement was touched last time, probing runs on every refresh;
                    // otherwise at most every 0.1 seconds, and never when displacements are turned
                    // off.
                    bool bCheckDisplacement = previousDisplacements.Count != 0 || Time.time - lastMeshGroundDisplacementCheck >= 0.1f;
                    bCheckDisplacement &= bCalculateDisplacements;
                    if (bCheckDisplacement)
                    {
                        lastMeshGroundDisplacementCheck = Time.time;
                    }
                    //Left Wheel Ground Hit
                    if (axleInfo.leftWheel.GetGroundHit(out WheelHit hit))
                    {
                        //Check mesh displacement
                        if (bCheckDisplacement && CheckWheelMeshGroundDisplacement(hit, out MeshGroundDisplacement meshGroundDisplacement))
                        {
                            touchingDisplacements.Add(meshGroundDisplacement);
                        }
                        // && binds tighter than ||, so the handbrake marks the wheel as skidding
                        // whatever its slip.
                        currentVehicleUpdate.wheelSkidding[index] = bIsSkidding && Mathf.Abs(hit.sidewaysSlip) >= SidewaysSlipSkid || currentVehicleUpdate.bHandBrake;
                        wheelGrounded |= true;
                    }
                    else
                    {
                        currentVehicleUpdate.wheelSkidding[index] = false;
                        wheelGrounded |= false;
                    }

                    //Right Wheel Ground Hit
                    if (axleInfo.rightWheel.GetGroundHit(out hit))
                    {
                        //Check mesh displacement
                        if (bCheckDisplacement && CheckWheelMeshGroundDisplacement(hit, out MeshGroundDisplacement meshGroundDisplacement))
                        {
                            touchingDisplacements.Add(meshGroundDisplacement);
                        }
                        currentVehicleUpdate.wheelSkidding[index + 1] = bIsSkidding && Mathf.Abs(hit.sidewaysSlip) >= SidewaysSlipSkid || currentVehicleUpdate.bHandBrake;
                        wheelGrounded |= true;
                    }
                    else
                    {
                        currentVehicleUpdate.wheelSkidding[index + 1] = false;
                        wheelGrounded |= false;
                    }

                    currentVehicleUpdate.wheelPositions[index] = leftWheelTransform.localPosition;
                    currentVehicleUpdate.wheelPositions[index + 1] = rightWheelTransform.localPosition;

                    //Update any mesh displacements
                    for (int i = previousDisplacements.Count - 1; i >= 0; i--)
                    {
                        MeshGroundDisplacement prevDisplacement = previousDisplacements[i];
                        if (prevDisplacement != null)
                        {
                            if (!touchingDisplacements.Contains(prevDisplacement))
                            {
                                prevDisplacement.CollisionExitHit(gameObject, null);
                                previousDisplacements.RemoveAt(i);
                            }
                            else
                            {
                                if(wobblySurface == WobblySurface.General)
                                {
                                    wobblySurface = prevDisplacement.GetWobblySurface();
                                    isDrivingThroughThickSurface = true;
                                }
                            }
                        }
                    }
                    // Newly touched displacements get an enter call; the first surface found while
                    // still General wins.
                    for (int i = 0; i < touchingDisplacements.Count; i++)
                    {
                        if (!previousDisplacements.Contains(touchingDisplacements[i]))
                        {
                            touchingDisplacements[i].CollisionEnterHit(gameObject, null);
                            if (wobblySurface == WobblySurface.General)
                            {
                                wobblySurface = touchingDisplacements[i].GetWobblySurface();
                                isDrivingThroughThickSurface = true;
                            }
                        }
                    }
                    // This axle's touches become the baseline for the next comparison.
                    previousDisplacements.Clear();
                    previousDisplacements.AddRange(touchingDisplacements);

                    index += 2;
                }
            }

            if (playerVehicleSound != null)
            {
                playerVehicleSound.SetDrivingThroughThickSurface(isDrivingThroughThickSurface, wobblySurface);
            }

            // True if any handled wheel reported a ground hit.
            currentVehicleUpdate.bIsGrounded = wheelGrounded;
        }
        else if (bRecievedVehicleUpdate)
        {
            // Lerp clamps its factor to 0..1, so at 60 fps the wheels close about 83 percent of
            // the gap each frame, and at 50 fps or slower they snap.
            float deltaFactor = Time.deltaTime * 50f;
            int index = 0;
            float currentSteerAngle = GetCurrentSteerAngle();
            // Grows at currentSpeedInput × topSpeedMph × 50 degrees per second, for example 2500
            // degrees per second at 50 mph, and runs backwards when the fraction is negative.
            localWheelSpin += currentVehicleUpdate.currentSpeedInput * topSpeedMph * 50f * Time.deltaTime;
            Quaternion spinRotation = Quaternion.AngleAxis(localWheelSpin * localWheelForward, Vector3.right);
            foreach (AxleInfo axleInfo in axleInfos)
            {
                Transform leftTransform = axleInfo.leftWheel.transform.GetChild(0);
                Transform rightTransform = axleInfo.rightWheel.transform.GetChild(0);
                // Positions are read in left/right pairs in axle order, matching how the server
                // wrote them.
                leftTransform.localPosition = Vector3.Lerp(leftTransform.localPosition, currentVehicleUpdate.wheelPositions[index++], deltaFactor);
                rightTransform.localPosition = Vector3.Lerp(rightTransform.localPosition, currentVehicleUpdate.wheelPositions[index++], deltaFactor);
                Quaternion rotation = Quaternion.identity;
                if (axleInfo.bSteering)
                {
                    float angle = currentSteerAngle;
                    if (axleInfo.bInvertSteering)
                    {
                        angle *= -1;
                    }
                    // Steering turns about the local up axis and is applied on top of the spin
                    // about the right axis.
                    rotation = Quaternion.AngleAxis(angle, Vector3.up) * spinRotation;
                }
                else
                {
                    rotation = spinRotation;
                }

                // The stored offset is applied so client wheels keep the same modelled orientation
                // as on the server.
                rotation = visualWheelOffset * rotation;
                leftTransform.localRotation = rotation;
                rightTransform.localRotation = rotation;
            }
        }
    }

    private bool CheckWheelMeshGroundDisplacement(WheelHit hit, out MeshGroundDisplacement displacement)
    {
        // A displacement is only found on the hit collider itself, not on its parents.
        displacement = hit.collider.GetComponent<MeshGroundDisplacement>();
        if (displacement != null)
        {
            // Every found contact is impacted with strength 1 on each probe, not only when the
            // wheel first touches.
            displacement.Impact(hit.point, MeshGroundImpactorType.Wheel, 1);
            return true;
        }
        return false;
    }

    private void ApplyLocalPositionToVisuals(WheelCollider collider, out Transform visualTransform)
    {
        // The visual is the collider's first child; it gets the collider's world pose with the
        // offset applied after the pose rotation.
        visualTransform = collider.transform.GetChild(0);
        collider.GetWorldPose(out Vector3 position, out Quaternion rotation);
        visualTransform.SetPositionAndRotation(position, rotation * visualWheelOffset);
    }

    private void EnableAccelerationSmoke()
    {
        if (networkObject == null)
        {
            return;
        }

        if (ps_accelerationSmokes == null || ps_accelerationSmokes.Length <= 0)
        {
            return;
        }

        // If the first system is already emitting, the group is treated as on and nothing else
        // runs, which keeps repeated calls cheap.
        var emission = ps_accelerationSmokes[0].emission;
        if (emission.enabled)
        {
            return;
        }

        for (int i = 0; i < ps_accelerationSmokes.Length; i++)
        {
            ParticleSystem smoke = ps_accelerationSmokes[i];
            if (smoke)
            {
                // Stopped systems are started before emission is enabled so smoke appears at once.
                if (!smoke.isPlaying)
                {
                    smoke.Play();
                }
                var em = smoke.emission;
                em.enabled = true;
            }
        }
    }

    private void DisableAccelerationSmoke()
    {
        if (networkObject == null)
        {
            return;
        }

        if (ps_accelerationSmokes == null || ps_accelerationSmokes.Length <= 0)
        {
            return;
        }

        // Mirrors EnableAccelerationSmoke: already-off groups return early, and systems keep
        // playing with emission off.
        var emission = ps_accelerationSmokes[0].emission;
        if (!emission.enabled)
        {
            return;
        }

        for (int i = 0; i < ps_accelerationSmokes.Length; i++)
        {
            ParticleSystem smoke = ps_accelerationSmokes[i];
            if (smoke)
            {
                var em = smoke.emission;
                em.enabled = false;
            }
        }
    }

    private void OnEngineOn()
    {
    }

    private void OnEngineOff()
    {
        // Skid trail objects stay alive and only stop emitting, so they can resume on the next
        // skid.
        DisableAccelerationSmoke();

        //Disable skidd visuals on engine off
        if (skidTrails != null)
        {
            for (int i = 0; i < skidTrails.Length; i++)
            {
                if (skidTrails[i])
                {
                    skidTrails[i].emitting = false;
                }
            }
        }
    }


    #region General/Shared Collisions
    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);
        // Tests the collider's layer bit against the mask, so layer 5 checks bit 1 << 5; the
        // Ragdoll layer never counts.
        if ((CrashMask & (1 << collision.gameObject.layer)) != 0)
        {
            // Needs at least one contact and ignores colliders that belong to this vehicle's own
            // hierarchy.
            if (collision.contactCount > 0 && !collision.collider.transform.IsChildOf(transform))
            {
                // Hits on a DynamicObject, on the collider or a parent, never count as crashes.
                if (collision.collider.GetComponentElseParent<DynamicObject>())
                {
                    return;
                }
                float relativeSpeed = collision.relativeVelocity.magnitude;
                if (relativeSpeed >= 1f)
                {
                    Vector3 normVel = collision.relativeVelocity.normalized;
                    ContactPoint contactPoint = collision.GetContact(0);
                    // Relative velocity must be at least 1 m/s and point within 60 degrees of the
                    // first contact's normal; a head-on hit gives 1 and passes, while a glancing
                    // hit at 70 degrees gives about 0.34 and is ignored.
                    if (Vector3.Dot(normVel, contactPoint.normal) >= 0.5f)
                    {
                        OnServerCrash(collision, contactPoint, relativeSpeed);
                    }
                }
            }
        }
    }


    #endregion

    #region Server Handling
    private void OnServerCrash(Collision collision, ContactPoint point, float speed)
    {
        // Colliders whose objects are inactive are ignored.
        if (!collision.collider.gameObject.activeInHierarchy)
        {
            return;
        }

        onServerCrashEvent?.Invoke(point, speed);

        // Hits within 0.5 seconds of the last counted crash raise the event but no effects or RPC.
        if (Time.time - crashTime >= CrashInterval)
        {
            crashTime = Time.time;
            IDestructable destructable = collision.collider.GetComponentElseParent<IDestructable>();
            bool bIsVehicle = collision.collider.GetComponentElseParent<IVehicle>() != null;
            // Hitting something destructible plays no crash particle, though the crash sound still
            // plays.
            bool bPlayCrashParticle = destructable == null;

            // The local effects run first, then the same values go to every non-server peer.
            OnCrash(bIsVehicle, bPlayCrashParticle, point.point, speed);
            networkObject.SendRPCUnreliable(RPC_CLIENT_CRASH, RPCRecievers.NonServer, bIsVehicle, bPlayCrashParticle,
                point.point, speed);
        }
    }

    /// <summary>
    /// Called when a client or server collides with something
    /// </summary>
    /// <param name="bIsVehicle"></param>
    /// <param name="bPlayCrashParticle"></param>
    /// <param name="point"></param>
    /// <param name="speed"></param>
    private void OnCrash(bool bIsVehicle, bool bPlayCrashParticle, Vector3 point, float speed)
    {
        // Particles play only when the contact lies within 60 degrees of the car's forward or
        // backward axis; side hits only play sound.
        bool bPlayParticle = Mathf.Abs(Vector3.Dot((point - transform.position).normalized, transform.forward)) >= 0.5f;
        if (bPlayCrashParticle && bPlayParticle)
        {
            if (bIsVehicle)
            {
                if (crashVehicleParticlePrefab)
                {
                    // Vehicle hits and static hits use different prefabs, and a missing prefab
                    // plays nothing.
                    ParticleManager.Instance.PopPlayPush(crashVehicleParticlePrefab, point, transform.rotation, 1f, SoundRoom.None);
                }
            }
            else if (crashStaticParticlePrefab)
            {
                ParticleManager.Instance.PopPlayPush(crashStaticParticlePrefab, point, transform.rotation, 1f, SoundRoom.None);
            }
        }

        if (playerVehicleSound)
        {
            playerVehicleSound.Crash(speed);
        }
    }
    #endregion

    public float GetCurrentSteerAngle()
    {
        // Built from the raw steering input, so at speed it can exceed the angle on the wheels,
        // for example 30 degrees reported while 15 is applied at 50 mph.
        return currentVehicleUpdate.currentSteer * maxAngle;
    }

    public void SetOverrideSmoothWheels(bool bSmoothWheelsOverride)
    {
        this.bSmoothWheelsOverride = bSmoothWheelsOverride;
    }

    public PlayerVehicleRoad GetPlayerVehicleRoad()
    {
        return playerVehicleRoad;
    }

    public void SetDamageSpeedMul(float damageSpeedMul)
    {
        // Not clamped; it takes effect on the next UpdateWheels call.
        this.damageSpeedMul = damageSpeedMul;
    }

    public bool IsReversing()
    {
        // Based on the last input's sign, not on the car's actual direction of travel.
        return previousInput.acceleration < 0;
    }

    public void SetTopSpeedMPH(float topSpeedMph)
    {
        // Clamped to 0..default, so asking for 150 with a default of 100 gives 100.
        this.topSpeedMph = Mathf.Clamp(topSpeedMph, 0f, defaultTopSpeedMph);
    }

    public void SetTopSpeedMPHDefault()
    {
        SetTopSpeedMPH(defaultTopSpeedMph);
    }

    public List<AxleInfo> GetAxleInfos()
    {
        return axleInfos;
    }

    public void SetFixedUpdate(bool bEnabled)
    {
        bFixedUpdate = bEnabled;
    }

    public float GetCurrentSpeed()
    {
        if (networkObject == null)
        {
            return 0;
        }

        if (networkObject.IsServer())
        {
            // Takes the forward component of velocity in local space and converts metres per
            // second to mph, so 10 m/s forward gives about 22.4 and backwards travel is negative.
            return transform.InverseTransformDirection(rigidbody.velocity).z * 2.23693629f;
        }
        // Clients rebuild speed from the received fraction and their own topSpeedMph.
        return currentVehicleUpdate.currentSpeedInput * topSpeedMph;
    }

    public VehicleUpdate GetVehicleUpdate()
    {
        return currentVehicleUpdate;
    }

    public void Reset()
    {
        SetFixedUpdate(true);
        // Puts both settings back to their defaults: input simulation on and the inspector top
        // speed.
        topSpeedMph = defaultTopSpeedMph;
    }
    #region Networking
    private void ClientCrash(HawkNetReader reader, HawkRPCInfo info)
    {
        //Ignore own crash message as already handled in OnCrash
        if (networkObject.IsServer())
        {
            return;
        }

        // Fields must be read in the order they were sent: two booleans, the point, then the
        // speed.
        bool bIsVehicle = reader.ReadBoolean();
        bool bPlayCrashParticle = reader.ReadBoolean();

        Vector3 point = reader.ReadVector3();
        float speed = reader.ReadSingle();
        OnCrash(bIsVehicle, bPlayCrashParticle, point, speed);
    }

    private void ClientRoadVehicleUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // While a deserialize is still running, incoming updates are dropped; the next one carries
        // the full state.
        if (!bThreadReady)
        {
            return;
        }
        ArraySegment<byte> serialized = reader.ReadBytesAndSize();
        // Marked as received before deserializing, so visuals start interpolating even before the
        // new data is in place.
        bRecievedVehicleUpdate = true;
        lastVehicleUpdateRecievedTime = Time.time;

        bThreadReady = false;
        SerializerDeserializerExtensions.DeserializeThread(serialized, currentVehicleUpdate, deserializeVehicleUpdateCallback, true);
    }

    private void OnDeserializedVehicleUpdate(IHawkMessage data)
    {
        // Opens the gate for the next update, then refreshes smoke, lights and sound from the new
        // state.
        bThreadReady = true;
        if (currentVehicleUpdate.bAccelerate && playerVehicleRoad.IsEngineOn())
        {
            EnableAccelerationSmoke();
        }
        else
        {
            DisableAccelerationSmoke();
        }
        if (playerVehicleRoadLight)
        {
            // Brake and reverse lights follow the received flags only while the engine is on.
            playerVehicleRoadLight.SetBrakeLights(currentVehicleUpdate.bBrakeLight, playerVehicleRoad.IsEngineOn());
            playerVehicleRoadLight.SetReverseLights(currentVehicleUpdate.bReverse && playerVehicleRoad.IsEngineOn());
        }
        if (playerVehicleSound)
        {
            // Speed comes from the received fraction times this peer's top speed.
            playerVehicleSound.SetCurrentSpeedMPH(GetCurrentSpeed(), currentVehicleUpdate.bAccelerate);
            playerVehicleSound.SetReverseBeeping(currentVehicleUpdate.bReverse && playerVehicleRoad.IsEngineOn());
        }
    }
    #endregion
}
