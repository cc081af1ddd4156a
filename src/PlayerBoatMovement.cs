/*
 * Drives a player boat's physics, visuals and network sync. On the server, FixedUpdate_Special
 * applies the driver's latest input as forces and torques, then ServerUpdateBoatInfo packs speed,
 * steering and water contact into a PlayerBoatUpdate and broadcasts it about ten times a second.
 * Clients store that packet in boatUpdateInfo, and UpdateVisuals on every machine reads it to turn
 * the motors, spin the propellers and toggle wake particles. Entering or leaving the driver seat
 * (OnVehicleEnabledChanged) switches drag, mass, buoyancy and the secondary water objects between
 * a driven and a parked setup.
 */
using System.Collections;
using HawkNetworking;
using NWH.DWP2.MovingObjects;
using NWH.DWP2.WaterObjects;
using UnityEngine;

/// <summary>
/// Movement script for boat vehicles.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PlayerBoatMovement : PlayerVehicleSeaMovement
{
    #region [Declarations]
    /// <summary>
    /// Minimum seconds between two server broadcasts; FixedUpdate_Special runs faster than this, so
    /// most fixed steps send nothing.
    /// </summary>
    private const float UpdateVehicleInfoInterval = 0.1f;
    /// <summary>
    /// Minimum seconds between impact checks in OnCollisionEnter.
    /// </summary>
    private const float ImpactInterval = 0.1f;
    /// <summary>
    /// Relative collision speed, in the units of Collision.relativeVelocity, below which no impact
    /// sound plays.
    /// </summary>
    private const float MinImpactForce = 4.0f;
    /// <summary>
    /// Drag used while no driver is in the boat: set in Awake and eased back in by
    /// PlayingPushingBoatFix after the driver leaves.
    /// </summary>
    private const float NotOnDrag = 3.0f;

    /// <summary>
    /// RPC index assigned by RegisterRPCs and used by ServerUpdateBoatInfo to reach
    /// ClientBoatUpdate.
    /// </summary>
    private byte RPC_CLIENT_BOAT_UPDATE;

    [SerializeField] private PlayerBoatMotor[] motorTransforms;
    [SerializeField] private PlayerBoatPropella[] propellas;
    [SerializeField] private Transform forcePositionTransform;
    [SerializeField] private bool bUseBalancing;
    /// <summary>
    /// Scales input into target horizontal acceleration in SimulateInput, and also converts between
    /// mph and currentSpeedInput in both directions.
    /// </summary>
    [SerializeField] private float acceleration = 12.0f;
    /// <summary>
    /// Scales the steering torque and, in radians per second, caps the yaw spin in SimulateInput.
    /// </summary>
    [SerializeField] private float steeringSpeed = 15.0f;
    /// <summary>
    /// Motor visual yaw in degrees at full steering input: steerInput 1 gives 70 degrees, and -0.5
    /// gives -35.
    /// </summary>
    [SerializeField] private float maxSteerAngle = 70.0f;
    [SerializeField] private BaseParticle[] accelerationWaterParticles;
    [SerializeField] private WaterObject mainWaterObject;
    /// <summary>
    /// When true, SetIncreasedMass multiplies mass and buoyancy by 20 while the boat is driven.
    /// </summary>
    [SerializeField] private bool bIncreaseMassWhenOn;
    
    // Components
    private PlayerBoat playerBoat;
    private PlayerBoatInput playerBoatInput;
    private PlayerBoatSound playerBoatSound;
    
    // Impact
    private float impactTime;

    // States
    private float timeBoatUpdate;
    /// <summary>
    /// Server-built snapshot that clients overwrite in ClientBoatUpdate; UpdateVisuals,
    /// GetCurrentSpeed and the stopping coroutine all read it.
    /// </summary>
    private PlayerBoatUpdate boatUpdateInfo;
    /// <summary>
    /// Last input applied by SimulateInput, reused by ServerUpdateBoatInfo for the steering and
    /// acceleration flags it sends.
    /// </summary>
    private BoatInput previousInput;
    /// <summary>
    /// Smoothed steering value that feeds the torque; it is reset to 0 whenever the vehicle is
    /// enabled or disabled.
    /// </summary>
    private float currentSteerInput;
    /// <summary>
    /// Only refreshed while the engine touches water, so it keeps its last value once the boat
    /// leaves the water.
    /// </summary>
    private bool bIsUpRight;
    private bool bIsTouchingWater;
    private Coroutine stoppingCoroutine;
    /// <summary>
    /// Tracks whether the x20 mass and buoyancy change is currently applied, so it is never applied
    /// or undone twice.
    /// </summary>
    private bool bIncreasedMass;
    /// <summary>
    /// Propeller visual spin in degrees per frame, eased toward the current mph.
    /// </summary>
    private float currentPropSpeed;
    /// <summary>
    /// Inspector drag captured before Awake overrides it, restored when a driver enters.
    /// </summary>
    private float defaultDrag;
    private Coroutine playingPushingBoatFixCoroutine;
    /// <summary>
    /// Filled lazily on the first enable or disable and never refreshed, so child water objects
    /// added later are not toggled.
    /// </summary>
    private WaterObject[] waterObjectsCache;
    #endregion

    #region [Public Methods - Init]
    protected override void Awake()
    {
        base.Awake();

        // Must be read before the override on the next line, otherwise the driven drag would be
        // lost.
        defaultDrag = rigidbody.drag;
        rigidbody.drag = NotOnDrag;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_BOAT_UPDATE = networkObject.RegisterRPC(ClientBoatUpdate);
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // Disable all particles
        for (int i = 0; i < accelerationWaterParticles.Length; i++)
        {
            accelerationWaterParticles[i].Stop();
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerBoat = GetComponent<PlayerBoat>();
        playerBoat.onPlayerDriverChanged += OnPlayerDriverChanged;
        playerBoat.onEngineStateChanged += OnEngineStateChanged;

        // Runs only after the subscriptions above have already dereferenced playerBoat.
        if (playerBoat)
        {
            playerBoatInput = playerBoat.GetPlayerBoatInput();
            playerBoatSound = playerBoat.GetPlayerBoatSound();
        }
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        currentSteerInput = 0.0f;

        // On exit, the wake particles stay on until the speed drops; if the object is inactive, a
        // coroutine cannot start, so they are cut off at once.
        if (!bVehicleEnabled)
        {
            // On driver exited
            if (gameObject.activeInHierarchy)
            {
                if (stoppingCoroutine == null)
                {
                    stoppingCoroutine = StartCoroutine(UpdateStopping_Enumerator());
                }
            }
            else
            {
                SetAccelerationParticlesOn(false);
            }

            // Lets the propeller visual spin start from zero the next time UpdateVisuals runs.
            currentPropSpeed = 0.0f;
        }


        // Any ongoing drag blend is cancelled before a new state is chosen, so it cannot overwrite
        // the drag set for a driver who just entered.
        if (playingPushingBoatFixCoroutine != null)
        {
            StopCoroutine(playingPushingBoatFixCoroutine);
            playingPushingBoatFixCoroutine = null;
        }

        if (bVehicleEnabled)
        {
            // On driver entered
            rigidbody.drag = defaultDrag;
        }
        else if (playingPushingBoatFixCoroutine == null && gameObject.activeInHierarchy)
        {
            // On driver exited
            playingPushingBoatFixCoroutine = StartCoroutine(PlayingPushingBoatFix());
        }

        // Mass is raised on enter and restored on exit; SetIncreasedMass ignores calls that would
        // not change its state.
        SetIncreasedMass(bVehicleEnabled);

        // Enable or disable all other water objects 
        {
            // Every water object except the main one runs only while driven; the main one is
            // instead controlled by OnIsOptimizedUpdated.
            if (waterObjectsCache == null)
            {
                waterObjectsCache = GetComponentsInChildren<WaterObject>();
            }

            if (waterObjectsCache != null)
            {
                for (int i = 0; i < waterObjectsCache.Length; i++)
                {
                    if (waterObjectsCache[i] != mainWaterObject)
                    {
                        waterObjectsCache[i].enabled = bVehicleEnabled;
                    }
                }
            }
        }
    }
    #endregion

    #region [Private Methods - Init]
    /// <summary>
    /// Raises drag gradually from its current value to NotOnDrag over two seconds after the driver
    /// leaves, so the boat slows down instead of stopping dead. The timer is half the elapsed time,
    /// so 1 second gives a lerp factor of 0.5; the loop ends on the first frame after 2 seconds.
    /// </summary>
    private IEnumerator PlayingPushingBoatFix()
    {
        float startTime = Time.time;
        float timer = 0.0f;
        float initialDrag = rigidbody.drag;

        while (timer <= 1.0f)
        {
            yield return null;

            timer = (Time.time - startTime) / 2;

            // Checks that the rigidbody still exists, because the component can be destroyed
            // between frames while the coroutine is running.
            if (rigidbody)
            {
                rigidbody.drag = Mathf.Lerp(initialDrag, NotOnDrag, timer);
            }
        }

        playingPushingBoatFixCoroutine = null;
    }

    /// <summary>
    /// Multiplies rigidbody mass and every child WaterObject's fluidDensity by the same factor of
    /// 20, keeping the buoyancy-to-weight ratio while making the boat much harder to push. For
    /// example, mass 100 becomes 2000 and density 1000 becomes 20000; disabling divides both back.
    /// The equality check at the top keeps multiply and divide paired. Scene objects and boats
    /// without bIncreaseMassWhenOn are never changed.
    /// </summary>
    private void SetIncreasedMass(bool bIncreasedMass)
    {
        if (this.bIncreasedMass == bIncreasedMass ||
            !bIncreaseMassWhenOn || playerBoat.IsSceneObject())
        {
            return;
        }

        // State is stored before scaling so that the early return above pairs every multiply with
        // exactly one divide.
        this.bIncreasedMass = bIncreasedMass;

        WaterObject[] allWaterObjects = GetComponentsInChildren<WaterObject>();

        if (bIncreasedMass)
        {
            // Update mass
            if (rigidbody)
            {
                rigidbody.mass *= 20.0f;
            }

            // Update buoyancy
            for (int i = 0; i < allWaterObjects.Length; i++)
            {
                allWaterObjects[i].fluidDensity *= 20.0f;
            }
        }
        else
        {
            // Update mass
            if (rigidbody)
            {
                rigidbody.mass /= 20.0f;
            }

            // Update buoyancy
            for (int i = 0; i < allWaterObjects.Length; i++)
            {
                allWaterObjects[i].fluidDensity /= 20.0f;
            }
        }
    }
    #endregion

    #region [Private Methods - Updates]
    protected override void Update_Special()
    {
        base.Update_Special();

        UpdateVisuals();
    }

    /// <summary>
    /// Keeps the wake particles running after the driver leaves until the synced speed falls below
    /// 0.5 speed input (6 mph at acceleration 12). Reverse speeds are negative, so they end the
    /// loop at once. The server refreshes the snapshot here; clients wait for ClientBoatUpdate to
    /// change it.
    /// </summary>
    private IEnumerator UpdateStopping_Enumerator()
    {
        // Update till boat has stopped running
        while (boatUpdateInfo.currentSpeedInput >= 0.5f)
        {
            yield return null;

            if (networkObject.IsServer()) // Because boat moves instantly on server
            {
                ServerUpdateBoatInfo();
            }
        }

        // Turn off particles
        SetAccelerationParticlesOn(false);

        stoppingCoroutine = null;
    }

    private void UpdateVisuals()
    {
        // Lerp factor for smoothing: about 0.17 at 60 fps. This makes the smoothing frame-rate
        // dependent and caps it at 1 when frames last 0.1 s or longer.
        float visualsDeltaTime = Time.deltaTime * 10;

        // Current speed in MPH
        float currentSpeed = GetCurrentSpeed();

        // Steer motors
        for (int i = 0; i < motorTransforms.Length; i++)
        {
            PlayerBoatMotor motor = motorTransforms[i];

            // Target yaw about the motor's own axis; for example, steerInput 0.5 with
            // maxSteerAngle 70 gives 35 degrees.
            Quaternion targetRotation = Quaternion.AngleAxis(boatUpdateInfo.steerInput * maxSteerAngle, motor.motorRotationAxis);
            Transform motorTransform = motor.motorTransform;

            // Smooth transition
            motorTransform.localRotation = Quaternion.Lerp(motorTransform.localRotation, targetRotation, visualsDeltaTime);
        }

        // Propella speed
        {
            // The speed in mph becomes degrees per frame, approached by at most visualsDeltaTime
            // per frame; for example, 20 mph means 20 degrees added each frame once reached.
            currentPropSpeed = Mathf.MoveTowards(currentPropSpeed, currentSpeed * 1.0f, visualsDeltaTime);

            for (int i = 0; i < propellas.Length; i++)
            {
                PlayerBoatPropella propella = propellas[i];

                propella.propellaTransform.localRotation *= Quaternion.AngleAxis(currentPropSpeed, propella.propRotationAxis);
            }
        }

        // Turn acceleration particles on and off
        SetAccelerationParticlesOn(boatUpdateInfo.bOnWater && boatUpdateInfo.currentSpeedInput >= 0.5f);
    }

    private void SetAccelerationParticlesOn(bool bOn)
    {
        if (bOn)
        {
            for (int i = 0; i < accelerationWaterParticles.Length; i++)
            {
                accelerationWaterParticles[i].Play();
            }
        }
        else
        {
            for (int i = 0; i < accelerationWaterParticles.Length; i++)
            {
                accelerationWaterParticles[i].Stop();
            }
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        // The boat does no physics until its network object exists.
        if (networkObject is null)
        {
            return;
        }

        // Server
        if (networkObject.IsServer())
        {
            // Simulate
            {
                // If driver is in car, take on its input
                if (playerBoat.GetDriverPlayerController())
                {
                    SimulateInput(playerBoatInput.GetLatestInput());
                }
            }

            ServerUpdateBoatInfo();
        }
    }

    private void ServerUpdateBoatInfo()
    {
        // Throttles broadcasts to one per 0.1 s at most, measured in scaled game time.
        if (Time.time - timeBoatUpdate >= UpdateVehicleInfoInterval)
        {
            timeBoatUpdate = Time.time;

            // These values will directly be used on clients
            {
                float currentSpeedMph = GetCurrentSpeed();
                // Dividing by acceleration sends speed as a ratio that GetCurrentSpeed multiplies
                // back on clients: 24 mph with acceleration 12 is sent as 2.0 and read back as 24.
                float currentSpeedInput = currentSpeedMph / acceleration;
                // Uses the upright flag from the last simulated step; an overturned boat never
                // reports accelerating.
                bool bAccelerating = previousInput.acceleration >= 0.1f && bIsUpRight;

                boatUpdateInfo.currentSpeedInput = currentSpeedInput;
                boatUpdateInfo.bAccelerating = bAccelerating;
                boatUpdateInfo.bOnWater = bIsTouchingWater;
                boatUpdateInfo.steerInput = previousInput.steering;

                if (playerBoatSound != null)
                {
                    // Server (Host player) needs to have updates to Boat Sounds too
                    playerBoatSound.SetCurrentSpeedMPH(currentSpeedMph);
                }

                // Sent unreliably, so a dropped packet is simply replaced by the next one 0.1 s
                // later.
                networkObject.SendRPCUnreliable(RPC_CLIENT_BOAT_UPDATE, RPCRecievers.All, boatUpdateInfo.SerializeNonAlloc());
            }
        }
    }

    /// <summary>
    /// Applies one fixed step of driver input on the server. Steering eases toward the input only
    /// while the throttle is nonzero and otherwise back to 0, using fixedDeltaTime as the lerp
    /// factor (2 percent per step at 0.02 s). Nothing moves unless a motor is below the water
    /// surface and the boat is tilted no more than 60 degrees from vertical.
    /// </summary>
    private void SimulateInput(BoatInput boatInput)
    {
        previousInput = boatInput;
        bIsTouchingWater = IsEngineInWater();

        if (Mathf.Abs(boatInput.acceleration) > 0.0f)
        {
            currentSteerInput = Mathf.LerpAngle(currentSteerInput, boatInput.steering, Time.fixedDeltaTime);
        }
        else
        {
            currentSteerInput = Mathf.LerpAngle(currentSteerInput, 0.0f, Time.fixedDeltaTime);
        }

        if (bIsTouchingWater)
        {
            // Check if upright
            bIsUpRight = Vector3.Dot(Vector3.up, transform.up) >= 0.5f;
            // When overturned, the boat gets no thrust, steering or balancing torque, so it stays
            // capsized unless outside forces right it.
            if (!bIsUpRight)
            {
                return;
            }

            // Acceleration
            Vector3 forwardDirectionNoY = transform.forward;
            forwardDirectionNoY.y = 0.0f;

            float currentSpeed = GetCurrentSpeed();
            Vector3 force;
            // Speed at or below 0.1 mph, which covers a standstill as well as reverse, gets half
            // thrust.
            if (currentSpeed > 0.1f)
            {
                force = boatInput.acceleration * acceleration * forwardDirectionNoY;
            }
            else
            {
                // Make boat a bit slower if driving reverse
                force = boatInput.acceleration * acceleration * 0.5f * forwardDirectionNoY;
            }

            // Subtract rigidbody.velocity in order to make boats stop after gas is lifted
            if (forcePositionTransform)
            {
                // With ForceMode.Acceleration, subtracting velocity makes the velocity settle
                // where it equals force; at input 1 and acceleration 12 that is about 12 m/s
                // before drag. At zero input the boat is braked toward rest.
                rigidbody.AddForceAtPosition(force - rigidbody.velocity, forcePositionTransform.position, ForceMode.Acceleration);
            }
            else
            {
                rigidbody.AddForce(force - rigidbody.velocity, ForceMode.Acceleration);
            }

            // Limit angularVelocity in order to avoid massive spins
            Vector3 angularVelocity = rigidbody.angularVelocity;
            // angularVelocity is in radians per second, so with steeringSpeed 15 the yaw is capped
            // at ±15 rad/s.
            angularVelocity.y = Mathf.Clamp(angularVelocity.y, -steeringSpeed, steeringSpeed);
            
            rigidbody.angularVelocity = angularVelocity;

            // Steering
            Vector3 steerTorque = Vector3.up * -currentSteerInput * rigidbody.mass * steeringSpeed;
            // Steering is mirrored only below -0.05 mph, so reversing turns the opposite way while
            // tiny drift near zero does not flip it.
            if (currentSpeed < 0.0f && Mathf.Abs(currentSpeed) >= 0.05f)
            {
                steerTorque = -steerTorque;
            }

            rigidbody.AddRelativeTorque(steerTorque);

            // Auto upright
            if (bUseBalancing)
            {
                // Target keeps the current heading (yaw) and zeroes pitch and roll, so balancing
                // only levels the hull.
                Vector3 currentEuler = transform.eulerAngles;
                currentEuler.x = 0;
                currentEuler.z = 0;

                Vector3 balanceTorque = HawkMathUtils.ComputeTorque(rigidbody, Quaternion.Euler(currentEuler), 5, 1);
                rigidbody.AddTorque(balanceTorque);
            }
        }
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        // For impact sound
        if (Time.time - impactTime >= ImpactInterval)
        {
            impactTime = Time.time;

            if (collision.relativeVelocity.magnitude >= MinImpactForce)
            {
                HawkNetworkBehaviour networkBehaviour = collision.collider.GetComponentElseParent<HawkNetworkBehaviour>();
                // Hits on player characters and DynamicObjects are skipped; anything without a
                // HawkNetworkBehaviour can still produce a sound.
                if (!networkBehaviour || (networkBehaviour is not PlayerCharacter && networkBehaviour is not DynamicObject))
                {
                    if (WobblySurfaceMaterial.HandleCollisionEvent(collision, out WobblySurface surface))
                    {
                        // Play on both server and clients
                        if (playerBoatSound)
                        {
                            // PlayImpactOneShot does nothing on clients; the server plays the
                            // sound and broadcasts it.
                            playerBoatSound.PlayImpactOneShot(surface);
                        }
                    }
                }
            }
        }
    }
    #endregion

    #region [Callbacks]
    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
    }

    private void OnEngineStateChanged(bool bEngineOn)
    {
    }
    #endregion

    #region [RPCs]
    private void ClientBoatUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Replaces the whole snapshot; fields sent by the server overwrite local values.
        boatUpdateInfo = boatUpdateInfo.Deserialize(reader.ReadBytesAndSize());

        if (playerBoatSound != null)
        {
            // On clients GetCurrentSpeed derives mph from the snapshot just received; on the
            // server it reads the rigidbody.
            playerBoatSound.SetCurrentSpeedMPH(GetCurrentSpeed());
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

        if (mainWaterObject)
        {
            // While optimized, the main water object stops computing buoyancy; the secondary ones
            // are toggled separately by the vehicle's enabled state.
            mainWaterObject.enabled = !bIsOptimized;
        }
    }
    #endregion
    
    #region [Public Methods]
    /// <summary>
    /// Returns forward speed in mph, negative when reversing, or 0 before networking starts. The
    /// server converts local rigidbody z velocity from m/s (1 m/s is about 2.237 mph); clients
    /// rebuild it from the synced ratio, so their value changes only at the 0.1 s broadcast rate.
    /// </summary>
    public float GetCurrentSpeed()
    {
        if (networkObject is null)
        {
            return 0.0f;
        }

        if (networkObject.IsServer())
        {
            return transform.InverseTransformDirection(rigidbody.velocity).z * 2.2369363f;
        }
        else
        {
            return boatUpdateInfo.currentSpeedInput * acceleration;
        }
    }

    /// <summary>
    /// Returns true as soon as any motor point lies below the water height the main water object
    /// samples there; with no main water object or no motors it returns false.
    /// </summary>
    public bool IsEngineInWater()
    {
        if (mainWaterObject)
        {
            for (int i = 0; i < motorTransforms.Length; i++)
            {
                // The motor's local position is treated as relative to the boat root when
                // converted to world space.
                Vector3 motorWorldPosition = transform.TransformPoint(motorTransforms[i].motorTransform.localPosition);

                if (mainWaterObject.GetWaterHeightSingle(motorWorldPosition) > motorWorldPosition.y)
                {
                    return true;
                }
            }
        }

        return false;
    }
    #endregion
}
