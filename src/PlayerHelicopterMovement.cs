/*
 * Flies the helicopter with physics on the server and mirrors its acceleration to other machines
 * for the engine sound. Each fixed step on the server, while a driver is present,
 * SimulateHelicopter smooths the latest input, tilts a target rotation, pushes the rigidbody and
 * calls Balance to hold a target height and rotation. A changed acceleration is marked dirty and
 * sent at most every 0.1 s. Engine events from PlayerHelicopter restart a coroutine that ramps
 * propellerSpeed up or down, and lift only begins once that speed passes the take-off threshold.
 * Hard impacts on the server destroy the vehicle, and the local driver gets Up/Down input hints.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

public class PlayerHelicopterMovement : PlayerVehicleAirMovement
{
    /// <summary>
    /// If targetHeight drifts more than this from the body's actual height it is snapped back, so
    /// the target cannot run far ahead of a blocked or pushed helicopter.
    /// </summary>
    private const float HEIGHT_TARGET_OUTOFRANGE_DISTANCE = 10.0f;
    /// <summary>
    /// Units per second the target height moves at full height input; for example, input 1 raises
    /// it by 10 × 0.02 = 0.2 per 0.02 s fixed step.
    /// </summary>
    private const float HEIGHT_ACCELERATION = 10.0f;
    private const float ServerUpdatePackageInterval = 0.1f;
    private const float TopPropellerSpeed = 2000.0f;
    /// <summary>
    /// With these rates a stopped propeller reaches TakeOffSpeed after 1400 / 400 = 3.5 s and full
    /// speed after 5 s, while spinning down from 2000 takes 2000 / 300 ≈ 6.7 s.
    /// </summary>
    private const float TopPropellerAcc = 400.0f;
    private const float TopPropellerDec = 300.0f;
    private const float TakeOffSpeed = 1400.0f;
    /// <summary>
    /// Minimum relative collision speed that destroys the helicopter in OnCollisionEnter.
    /// </summary>
    private const float DestoryForce = 15.0f;

    private byte RPC_CLIENT_VEHICLE_UPDATE;

    [SerializeField]
    private float speed = 2.0f;
    [SerializeField]
    private float sideSpeed = 1f;

    [SerializeField]
    private Transform topPropeller;
    [SerializeField]
    private Transform backPropeller;
    [SerializeField]
    private Transform overrideCenterOfMass;

    private PlayerHelicopter playerHelicopter;
    private PlayerHelicopterInput helicopterInput;
    private PlayerHelicopterSound helicopterSound;

    private Quaternion targetRotation = Quaternion.identity;

    private HelicopterVehicleUpdate vehicleUpdate;
    /// <summary>
    /// Set when the acceleration input changes and cleared when the update is sent, so unchanged
    /// input produces no traffic.
    /// </summary>
    private bool bVehicleUpdateDirty = false;

    private float propellerSpeed = 0.0f;
    private float currentSpeed;
    private float targetHeight;
    private float currentSide;
    private float currentAccel;
    private float currentYAngle;
    private float currentHeightInput;
    /// <summary>
    /// Time.time at the start of the last send window, used to limit updates to one per
    /// ServerUpdatePackageInterval.
    /// </summary>
    private float serverUpdatePackageTime = 0.0f;

    private const string ActionID_Up = "VehicleHeight:P";
    private const string ActionID_Down = "VehicleHeight:N";

    private int collisionMask;
    private Coroutine properllaCoroutine;

    protected override void Awake()
    {
        base.Awake();

        // Every layer except Ragdoll and DynamicObject; collisions with objects on those two
        // layers never destroy the helicopter.
        collisionMask = ~LayerMask.GetMask("Ragdoll", "DynamicObject");

        playerHelicopter = GetComponent<PlayerHelicopter>();
        playerHelicopter.onEngineTurnedOn += OnEngineTurnedOn;
        playerHelicopter.onEngineTurnedOff += OnEngineTurnedOff;

        // First initial height
        targetHeight = rigidbody.position.y;

        // Uses a placed transform's local position as the center of mass; without it the rigidbody
        // keeps its own computed center.
        if (overrideCenterOfMass)
        {
            rigidbody.centerOfMass = overrideCenterOfMass.localPosition;
        }

        // Driver changes drive the local Up/Down input hints.
        playerVehicle.onPlayerDriverChanged += OnPlayerDriverChanged;
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_VEHICLE_UPDATE = networkObject.RegisterRPC(ClientVehicleUpdate);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // The propeller coroutine runs on the shared NetworkCoroutine object, not on this
        // component, so destroying this component does not stop it; it has to be stopped here.
        if (properllaCoroutine != null && NetworkCoroutine.InstanceExists)
        {
                NetworkCoroutine.Instance.StopCoroutine(properllaCoroutine);
        }
    }

    protected override void Start()
    {
        base.Start();

        // Fetched in Start because PlayerHelicopter assigns these in its own Awake, which has
        // already run by this point.
        helicopterInput = playerHelicopter.GetPlayerHelicopterInput();
        helicopterSound = playerHelicopter.GetPlayerHelicopterSound();
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
            return;

        // Physics is driven only on the server; clients only receive acceleration updates through
        // ClientVehicleUpdate.
        if (networkObject.IsServer())
        {
            // Only simulate helicopter if we have a driver
            if (playerHelicopter.GetDriverController() && helicopterInput)
            {
                SimulateHelicopter(helicopterInput.GetLatestInput());
            }

            // Called even without a driver, so a pending change is still flushed.
            ServerSendVehicleUpdateIfDirty();
        }
    }

    private void ServerSendVehicleUpdateIfDirty()
    {
        // The window timer resets at every elapsed interval even when nothing is dirty, so a
        // change made just after a reset waits up to 0.1 s.
        if (Time.time - serverUpdatePackageTime >= ServerUpdatePackageInterval)
        {
            serverUpdatePackageTime = Time.time;

            if (!bVehicleUpdateDirty)
                return;

            bVehicleUpdateDirty = false;

            // Goes unreliably to the other machines, so the server's own sound is set directly
            // below.
            networkObject.SendRPCUnreliable(RPC_CLIENT_VEHICLE_UPDATE, ServerSendTo.Others, vehicleUpdate.SerializeNonAlloc());

            if (helicopterSound)
            {
                helicopterSound.SetCurrentSpeed(vehicleUpdate.accelerationInput);
            }
        }
    }

    System.Collections.IEnumerator SimulatePropeller()
    {
        bool bMoving = true;
        // Runs once per frame until the engine is off and the speed has reached zero; while the
        // engine stays on it keeps spinning at TopPropellerSpeed.
        while (bMoving)
        {
            yield return null;

            if (playerHelicopter.IsEngineOn())
            {
                propellerSpeed = Mathf.MoveTowards(propellerSpeed, TopPropellerSpeed, TopPropellerAcc * Time.deltaTime);
            }
            else
            {
                propellerSpeed = Mathf.MoveTowards(propellerSpeed, 0.0f, TopPropellerDec * Time.deltaTime);
                // MoveTowards lands exactly on 0, so the loop ends on the frame the spin-down
                // completes.
                if(Mathf.Approximately(propellerSpeed, 0.0f))
                {
                    bMoving = false;
                }
            }

            // Rotation is in degrees per frame; at 2000 and a frame of about 0.0167 s, each
            // propeller turns about 33 degrees.
            float speed = GetCurrentPropellerSpeed();
            if (topPropeller)
            {
                if (topPropeller) topPropeller.Rotate(Vector3.up, speed * Time.deltaTime);
                if (backPropeller) backPropeller.Rotate(Vector3.right, speed * Time.deltaTime);
            }
        }
    }

    private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        if (currentDriver)
        {
            StartControlling(currentDriver);
        }
        else
        {
            StopControlling(previousDriver);
        }
    }

    /// <summary>
    /// Removes and then re-adds the local driver's hints.
    /// </summary>
    private void RefreshControlling()
    {
        if (playerVehicle)
        {
            PlayerController driverController = playerVehicle.GetDriverPlayerController();
            if (driverController && driverController.IsLocal())
            {
                StopControlling(driverController);
                StartControlling(driverController);
            }
        }
    }

    /// <summary>
    /// Hints are only shown for a driver controlled on this machine, and both are keyed by this
    /// component so StopControlling removes exactly these two.
    /// </summary>
    private void StartControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
            return;

        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.AddHint(this, ActionID_Up, "Up", null);
            playerControllerInputHint.AddHint(this, ActionID_Down, "Down", null);
        }
    }

    private void StopControlling(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
            return;

        PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
        if (playerControllerInputHint)
        {
            playerControllerInputHint.RemoveHint(this, ActionID_Up);
            playerControllerInputHint.RemoveHint(this, ActionID_Down);
        }
    }

    /// <summary>
    /// Runs on the server each fixed step with the driver's latest input.
    /// </summary>
    private void SimulateHelicopter(HelicopterInput input)
    {
        if (!rigidbody)
            return;

        float localAccelaration = input.acceleration;

        // Approximately keeps tiny float differences from marking the update dirty; the stored
        // value is what ServerSendVehicleUpdateIfDirty sends.
        if (!Mathf.Approximately(input.acceleration, vehicleUpdate.accelerationInput))
        {
            vehicleUpdate.accelerationInput = input.acceleration;
            bVehicleUpdateDirty = true;
        }

        currentSpeed = Mathf.MoveTowards(currentSpeed, localAccelaration, Time.fixedDeltaTime);

        // Prevent rising into the sky during start up
        if (propellerSpeed < TakeOffSpeed)
        {
            // Below TakeOffSpeed the yaw and target rotation follow the body, so no turn is stored
            // up. Only a torque toward the current rotation is applied, with no lift or movement
            // force.
            currentYAngle = rigidbody.rotation.eulerAngles.y;
            targetRotation = rigidbody.rotation;

            rigidbody.AddTorque(HawkMathUtils.ComputeTorque(rigidbody, targetRotation, 5.0f, 1.0f), ForceMode.Force);
            return;
        }

        // Each Lerp closes a fixedDeltaTime fraction of the remaining gap per step; with 0.02 s
        // steps and input 1 starting from 0, the value is 0.02 after one step and about 0.64 after
        // 50 steps (one second).
        currentHeightInput = Mathf.Lerp(currentHeightInput, input.heightInput, Time.fixedDeltaTime);
        currentAccel = Mathf.Lerp(currentAccel, input.acceleration, Time.fixedDeltaTime);
        currentSide = Mathf.Lerp(currentSide, input.sideInput, Time.fixedDeltaTime);
        currentYAngle = Mathf.LerpAngle(currentYAngle, input.yRotationAngle, Time.fixedDeltaTime);

        targetHeight += currentHeightInput * Time.fixedDeltaTime * HEIGHT_ACCELERATION;

        //// inclination force
        targetRotation = Quaternion.AngleAxis(currentYAngle, Vector3.up);
        // Pitch reaches 30 degrees at full forward input and roll reaches 20 degrees at full side
        // input, both applied after yaw so they are relative to the heading.
        targetRotation *= Quaternion.AngleAxis(currentAccel * 30, Vector3.right);
        targetRotation *= Quaternion.AngleAxis(-currentSide * 20, Vector3.forward);

        // world movement
        rigidbody.AddForce(transform.forward * currentAccel * speed, ForceMode.VelocityChange);
        // Like the forward push, this adds velocity directly every fixed step and ignores mass;
        // forward uses speed and sideways uses sideSpeed.
        rigidbody.AddForce(transform.right * currentSide * sideSpeed, ForceMode.VelocityChange);

        // Snaps the target back when the body is more than 10 units above or below it.
        if (Mathf.Abs(targetHeight - rigidbody.position.y) > HEIGHT_TARGET_OUTOFRANGE_DISTANCE)
        {
            targetHeight = rigidbody.position.y;
        }

        // Balance runs only past take-off, after targetHeight and targetRotation have been updated
        // for this step.
        Balance();
    }

    /// <summary>
    /// Pulls the body toward targetHeight and damps its velocity, then applies torque toward
    /// targetRotation.
    /// </summary>
    private void Balance()
    {
        float deltaTime = Time.fixedDeltaTime;

        Vector3 currentPos = transform.position;
        Vector3 targetPos = new Vector3(currentPos.x, targetHeight, currentPos.z);
        Vector3 velocity = rigidbody.velocity;
        // The target keeps the current x and z, so the horizontal force is −mass × velocity, which
        // damps drift. The vertical force is mass × (height error − vy × dt) / dt; for example,
        // mass 100 at rest 1 unit below the target with dt 0.02 gives 100 × 1 / 0.02 = 5000
        // upward.
        Vector3 force = (rigidbody.mass * (targetPos - currentPos - velocity * deltaTime) / deltaTime);

        rigidbody.AddForce(force);
        rigidbody.AddTorque(HawkMathUtils.ComputeTorque(rigidbody, targetRotation, 5.0f, 1.0f), ForceMode.Force);
    }

    /// <summary>
    /// Restarts the propeller coroutine so only one instance ramps propellerSpeed at a time.
    /// </summary>
    private void OnEngineTurnedOn()
    {
        if (properllaCoroutine != null)
        {
            NetworkCoroutine.Instance.StopCoroutine(properllaCoroutine);
        }

        properllaCoroutine = NetworkCoroutine.Instance.StartCoroutine(SimulatePropeller());
    }
    /// <summary>
    /// Engine off also restarts the coroutine, which now ramps the speed down and ends at zero.
    /// </summary>
    private void OnEngineTurnedOff()
    {
        if (NetworkCoroutine.InstanceExists)
        {
            if (properllaCoroutine != null)
            {
                NetworkCoroutine.Instance.StopCoroutine(properllaCoroutine);
            }

            properllaCoroutine = NetworkCoroutine.Instance.StartCoroutine(SimulatePropeller());
        }
    }

    protected override void OnCollisionEnter(Collision collision)
    {
        base.OnCollisionEnter(collision);

        if (networkObject == null)
            return;

        if (!networkObject.IsServer() || !rigidbody)
            return;

        // Turns the hit object's layer into a bit and tests it against collisionMask.
        if ((1 << collision.gameObject.layer & collisionMask) != 0)
        {
            // For example, a 15 units/s impact against terrain destroys the helicopter, while 14.9
            // does not.
            if (collision.relativeVelocity.magnitude >= DestoryForce)
            {
                if(playerHelicopter)
                {
                    playerHelicopter.DestroyGameObject();
                }
            }
        }
    }
    
    /// <summary>
    /// Clients take the server's latest acceleration and feed it to the engine sound's speed
    /// parameter.
    /// </summary>
    private void ClientVehicleUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        vehicleUpdate = vehicleUpdate.Deserialize<HelicopterVehicleUpdate>(reader.ReadBytesAndSize());
        if(helicopterSound)
        {
            helicopterSound.SetCurrentSpeed(vehicleUpdate.accelerationInput);
        }
    }

    public float GetCurrentPropellerSpeed() => propellerSpeed;
}
