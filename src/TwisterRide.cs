/*
 * Drives a spinning ride. The server rotates a central rigidbody and spins the car rigidbodies the
 * opposite way around it, while each peer runs a looping sound whose speed parameter follows the
 * ride's measured rotation. The StaticObject callbacks register the client RPC, store the network
 * object and, on the server, stop the ride at start. While stopped, FixedUpdate polls for
 * passengers every step and starts the ride when anyone is aboard. While running, the server
 * cycles through wait, active and slow-down phases, and it stops the ride when a wait ends with
 * nobody aboard.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
[RequireComponent(typeof(HawkTransformSync))]
public class TwisterRide : MonoBehaviour
{
    [SerializeField]
    [FMODUnity.EventRef]
    private string twisterSound = "event:/Objects/Objects_SpinningRide";

    /// <summary>
    /// Speeds are in degrees per second, applied as a Y rotation scaled by fixedDeltaTime. The cars
    /// turn the opposite way at three times the ride's speed.
    /// </summary>
    private const float TwiserRideMaxSpeed = 60.0f;
    private const float TwiserCarsMaxSpeed = 180.0f;

    /// <summary>
    /// Phase lengths in seconds: a 3.5 s wait between rides, then a 10 s active phase that eases
    /// down from 8 s to 10 s.
    /// </summary>
    private const float TwiserWaitTime = 3.5f;
    private const float TwiserActiveTime = 10.0f;
    private const float TwiserSlowDownTime = 8.0f;

    /// <summary>
    /// Scales the per-step Lerp factor. At 50 Hz each step closes 2% of the gap to maximum speed.
    /// </summary>
    private const float TwiserAccleration = 1.0f;

    [SerializeField]
    private Rigidbody rideRigidbody;
    [SerializeField]
    private Rigidbody[] carsRigidbodies;

    /// <summary>
    /// Each car's offset from the ride's position at Awake. It is later rotated with the ride to
    /// place the car.
    /// </summary>
    private Vector3[] carsInitalPosition;

    private StaticObject staticObject;

    private HawkNetworking.HawkNetworkObject networkObject;
    private HawkTransformSync hawkTransformSync;

    private byte RPC_CLIENT_SET_RUNNING;

    private float currentRideSpeed;
    private float currentCarsSpeed;
    /// <summary>
    /// Time.time when the current phase or running state began.
    /// </summary>
    private float currentTime;
    /// <summary>
    /// Starts true so that the server's SetRunning(false) in NetworkStart counts as a change and
    /// takes effect.
    /// </summary>
    private bool bRunning = true;
    private bool bIsRideActive;
    /// <summary>
    /// Smoothed per-step rotation angle that feeds the sound's VehicleSpeed parameter.
    /// </summary>
    private float previousSpeedLerp;

    private Vector2Int chunkPosition;

    FMOD.Studio.EventInstance twisterSoundInstance;
    FMOD.Studio.PARAMETER_ID twisterSoundInstance_VehicleSpeed;
    private Quaternion previousRotation;
    private ActionEnterExitInteract[] actionInteracts;

    private void Awake()
    {
        hawkTransformSync = GetComponent<HawkTransformSync>();
        staticObject = GetComponent<StaticObject>();

        staticObject.networkStart.AddCallback(NetworkStart);
        staticObject.registerRPCs.AddCallback(RegisterRPCs);

        actionInteracts = GetComponentsInChildren<ActionEnterExitInteract>();

        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);

        // Offsets stay zero when no rideRigidbody is assigned.
        carsInitalPosition = new Vector3[carsRigidbodies.Length];

        if (rideRigidbody)
        {
            for (int k = 0; k < carsRigidbodies.Length; k++)
            {
                carsInitalPosition[k] = carsRigidbodies[k].position - rideRigidbody.position;
            }
        }

        // Only the parameter id is cached here. The sound instance is created when running starts.
        FMOD.Studio.EventDescription eventDescription = FMODUnity.RuntimeManager.GetEventDescription(twisterSound);
        if (eventDescription.isValid())
        {
            eventDescription.getParameterDescriptionByName("VehicleSpeed", out FMOD.Studio.PARAMETER_DESCRIPTION parameterDescription);
            twisterSoundInstance_VehicleSpeed = parameterDescription.id;
        }
    }

    private void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_RUNNING = networkObject.RegisterRPC(ClientSetRunning);
    }

    private void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        if (networkObject.IsServer())
        {
            SetRunning(false);
        }
    }

    private void FixedUpdate()
    {
        // Nothing runs until NetworkStart has stored the network object.
        if (networkObject == null)
        {
            return;
        }

        if (bRunning)
        {
            if (networkObject.IsServer())
            {
                SimulateTwisterRide();
            }

            if (twisterSoundInstance.isValid())
            {
                // This is the angle in degrees turned since the last physics step. At 60 deg/s and
                // 50 Hz that is 1.2, and the Lerp moves the smoothed value 2% toward it each step.
                Quaternion topRotation = rideRigidbody.transform.localRotation;
                float degrees = Quaternion.Angle(topRotation, previousRotation);
                
                previousRotation = topRotation;
                previousSpeedLerp = Mathf.Lerp(previousSpeedLerp, degrees, Time.deltaTime);
                
                twisterSoundInstance.setParameterByID(twisterSoundInstance_VehicleSpeed, previousSpeedLerp);
            }
        }
        else
        {
            // Runs on every peer, but SetRunning returns early on clients, so only the server
            // starts the ride.
            bool bHasPassengers = HasPassengers();
            SetRunning(bHasPassengers);
        }
    }

    private void SimulateTwisterRide()
    {
        if (bIsRideActive)
        {
            // Seconds since the active phase began.
            float rideTime = Time.time - currentTime;
            bool bNeedToSlowDown = rideTime >= TwiserSlowDownTime;
            // At 10 s the wait phase begins. This step still applies the slow-down, with alpha
            // clamped to full stop.
            if (rideTime >= TwiserActiveTime)
            {
                bIsRideActive = false;
                currentTime = Time.time;
            }

            if (bNeedToSlowDown)
            {
                // rideTime 8 gives alpha 0, 9 gives 0.5 and 10 gives 1. The 2.0 is the active time
                // minus the slow-down time, and the slow-down always starts from the maximum
                // speed.
                float alpha = 1.0f - ((TwiserActiveTime - rideTime) / 2.0f);

                currentRideSpeed = Mathf.Lerp(TwiserRideMaxSpeed, 0.0f, alpha);
                currentCarsSpeed = Mathf.Lerp(TwiserCarsMaxSpeed, 0.0f, alpha);
            }
            else
            {
                // Exponential approach toward maximum speed, which is never quite reached.
                currentRideSpeed = Mathf.Lerp(currentRideSpeed, TwiserRideMaxSpeed, Time.fixedDeltaTime * TwiserAccleration);
                currentCarsSpeed = Mathf.Lerp(currentCarsSpeed, TwiserCarsMaxSpeed, Time.fixedDeltaTime * TwiserAccleration);
            }

            if (rideRigidbody)
            {
                Quaternion currentRideRotation = rideRigidbody.rotation;
                // Right-multiplying rotates about the ride's own Y axis.
                currentRideRotation *= Quaternion.Euler(new Vector3(0.0f, currentRideSpeed * Time.fixedDeltaTime, 0.0f));

                rideRigidbody.MoveRotation(currentRideRotation);

                if (carsRigidbodies != null)
                {
                    for (int i = 0; i < carsRigidbodies.Length; ++i)
                    {
                        Rigidbody currentCarRigidbody = carsRigidbodies[i];
                        Vector3 offset = carsInitalPosition[i];

                        Quaternion currentCarRotation = currentCarRigidbody.rotation;
                        currentCarRotation *= Quaternion.Euler(new Vector3(0.0f, -currentCarsSpeed * Time.fixedDeltaTime, 0.0f));

                        currentCarRigidbody.MoveRotation(currentCarRotation);

                        // The ride's rotation relative to this object is applied to the stored
                        // offset, so each car orbits with the ride.
                        Quaternion rotateSetOffset = rideRigidbody.rotation * Quaternion.Inverse(transform.rotation);
                        currentCarRigidbody.MovePosition(rideRigidbody.position + (rotateSetOffset * offset));
                    }
                }
            }
        }
        else if (Time.time - currentTime >= TwiserWaitTime)
        {
            // Starts the next active phase. With no passengers, SetRunning(false) stops the ride.
            // With passengers it is a no-op, because the ride is already running.
            currentTime = Time.time;
            bIsRideActive = true;

            SetRunning(HasPassengers());
        }
    }

    private void OnDestroy()
    {
        if (twisterSoundInstance.isValid())
        {
            twisterSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            twisterSoundInstance.release();
            twisterSoundInstance.clearHandle();
        }
    }

    private void ClientSetRunning(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Applies the received running flag without the server-only checks in SetRunning.
        SetRunning_Internal(reader.ReadBoolean());
    }

    private void SetRunning(bool bRunning)
    {
        // Only the server decides. An unchanged state sends no RPC.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bRunning == bRunning)
        {
            return;
        }

        SetRunning_Internal(bRunning);
        networkObject.SendRPC(RPC_CLIENT_SET_RUNNING, true, HawkNetworking.RPCRecievers.All, bRunning);
    }

    private void SetRunning_Internal(bool bRunning)
    {
        this.bRunning = bRunning;
        // Restarts phase timing. bIsRideActive is left as it was.
        currentTime = Time.time;

        if (bRunning)
        {
            // Creates the sound once per running period and attaches it to this transform and the
            // ride rigidbody.
            if (!twisterSoundInstance.isValid())
            {
                twisterSoundInstance = FMODUnity.RuntimeManager.CreateInstance(twisterSound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(twisterSoundInstance, transform, rideRigidbody);
                twisterSoundInstance.start();
            }
        }
        else
        {
            if (twisterSoundInstance.isValid())
            {
                twisterSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
                twisterSoundInstance.release();
                twisterSoundInstance.clearHandle();
            }
        }
    }

    /// <summary>
    /// Returns true if any child ActionEnterExitInteract holds at least one controller, and false
    /// when there are none.
    /// </summary>
    public bool HasPassengers()
    {
        foreach (ActionEnterExitInteract interact in actionInteracts)
        {
            if (interact.GetControllersInVehicleCount() > 0)
            {
                return true;
            }
        }

        return false;
    }
}
