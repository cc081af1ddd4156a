/*
 * Drives a ferris wheel on the server with physics. While running, FixedUpdate turns the wheel at
 * a fixed speed and moves each kart so that it keeps its starting offset rotated with the wheel.
 * The wheel stops after a minute. Clients never move the physics bodies; in LateUpdate they place
 * the karts from the wheel's current transform. The running state is sent as a buffered RPC, and
 * each peer's local copy starts or stops the looping wheel sound.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
[RequireComponent(typeof(HawkTransformSync))]
public class FerrisWheel : MonoBehaviour
{
    /// <summary>
    /// Degrees per second around the wheel's x axis. Running for the full 60 seconds turns the
    /// wheel 600 degrees, which is one and two thirds turns.
    /// </summary>
    private const float RotationSpeed = 10f;

    private const float RunningTime = 60f;

    [SerializeField]
    private Rigidbody wheelRigidbody;

    [SerializeField]
    private Rigidbody[] kartsRigidbody;

    /// <summary>
    /// Each kart's world-space offset from the wheel centre, taken in Awake before anything moves.
    /// </summary>
    private Vector3[] kartStartPositions;

    [SerializeField]
    [EventRef]
    private string ferrisWheelSound = "event:/Objects/Objects_BigWheel";

    private StaticObject staticObject;

    private HawkNetworkObject networkObject;

    private HawkTransformSync hawkTransformSync;

    private Vector2Int chunkPosition;

    /// <summary>
    /// Euler angles that are advanced by hand each step and fed to MoveRotation.
    /// </summary>
    private Vector3 currentWheelRotation;

    private bool bRunning;

    private Rigidbody rigidbody;

    /// <summary>
    /// Time of the last SetRunning call, used by the server as the start of the 60 second run.
    /// </summary>
    private float time;

    private EventInstance ferrisWheelEvent;

    private byte RPC_CLIENT_STATE_RUNNING;

    private void Awake()
    {
        staticObject = GetComponent<StaticObject>();
        // StaticObject invokes these callbacks, so RPC registration and network start run through
        // it instead of overrides.
        staticObject.registerRPCs.AddCallback(RegisterRPCs);
        staticObject.networkStart.AddCallback(NetworkStart);
        hawkTransformSync = GetComponent<HawkTransformSync>();
        rigidbody = GetComponent<Rigidbody>();
        chunkPosition = WorldManager.WorldToChunkSpace(base.transform.position);
        kartStartPositions = new Vector3[kartsRigidbody.Length];
        for (int i = 0; i < kartsRigidbody.Length; i++)
        {
            kartStartPositions[i] = kartsRigidbody[i].transform.position - wheelRigidbody.transform.position;
        }
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        if (networkObject.IsServer())
        {
            // The server starts stopped and buffers that state for clients.
            SetRunning(bRunning: false);
        }
        // One physics step runs on start, so the wheel and karts are placed even while the wheel
        // is stopped.
        MoveFerrisWheelPhysics();
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_STATE_RUNNING = networkObject.RegisterRPC(ClientStateRunning);
    }

    private void Start()
    {
        if (wheelRigidbody)
        {
            currentWheelRotation = wheelRigidbody.rotation.eulerAngles;
        }
    }

    private void FixedUpdate()
    {
        if (bRunning)
        {
            MoveFerrisWheelPhysics();
        }
    }

    private void MoveFerrisWheelPhysics()
    {
        if (staticObject.networkObject == null)
        {
            return;
        }
        if (staticObject.networkObject.IsServer())
        {
            // After the stop, the rest of this step still runs once, so the wheel advances one
            // more tick.
            if (Time.time - time >= RunningTime)
            {
                SetRunning(bRunning: false);
            }
            if (wheelRigidbody)
            {
                // Example: with a fixed step of 0.02 seconds, each call adds 0.2 degrees.
                currentWheelRotation.x += RotationSpeed * Time.fixedDeltaTime;
                wheelRigidbody.MoveRotation(Quaternion.Euler(currentWheelRotation));
            }
            if (kartsRigidbody != null && kartsRigidbody.Length != 0 && wheelRigidbody)
            {
                // This is the wheel's rotation relative to the root. Example: with the root at
                // identity and the wheel turned 90 degrees about x, a kart offset of (0, 5, 0)
                // becomes (0, 0, 5).
                Quaternion wheelTurn = wheelRigidbody.rotation * Quaternion.Inverse(base.transform.rotation);
                for (int i = 0; i < kartsRigidbody.Length; i++)
                {
                    kartsRigidbody[i].MovePosition(wheelRigidbody.position + wheelTurn * kartStartPositions[i]);
                }
            }
        }
    }

    private void LateUpdate()
    {
        if (staticObject.networkObject == null || staticObject.networkObject.IsServer() || kartsRigidbody == null || kartsRigidbody.Length == 0 || !wheelRigidbody)
        {
            return;
        }
        // On clients the same offset rotation is applied to the transforms after the wheel has
        // been updated, so the karts follow the synced wheel each frame.
        Quaternion wheelTurn = wheelRigidbody.transform.rotation * Quaternion.Inverse(base.transform.rotation);
        for (int i = 0; i < kartsRigidbody.Length; i++)
        {
            kartsRigidbody[i].transform.position = wheelRigidbody.transform.position + wheelTurn * kartStartPositions[i];
        }
    }

    public void ToggleEnabled()
    {
        SetRunning(!bRunning);
    }

    private void SetRunning(bool bRunning)
    {
        // Any state change restarts the run timer, so toggling on gives a fresh 60 seconds.
        time = Time.time;
        this.bRunning = bRunning;
        // networkObject is only set in NetworkStart, so calls made earlier, such as OnDestroy
        // before start, skip the RPC.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_STATE_RUNNING, bBuffered: true, RPCRecievers.EveryoneInChunk, bRunning);
        }
        if (!wheelRigidbody)
        {
            return;
        }
        if (bRunning)
        {
            if (!ferrisWheelEvent.isValid())
            {
                // A new sound instance is created only when none is playing, so a repeated start
                // does not stack loops.
                ferrisWheelEvent = RuntimeManager.CreateInstance(ferrisWheelSound);
                RuntimeManager.AttachInstanceToGameObject(ferrisWheelEvent, wheelRigidbody.transform, wheelRigidbody);
                ferrisWheelEvent.start();
            }
        }
        else if (ferrisWheelEvent.isValid())
        {
            ferrisWheelEvent.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            ferrisWheelEvent.release();
            // The handle is cleared after release, so isValid turns false and the next start
            // creates a new instance.
            ferrisWheelEvent.clearHandle();
        }
    }

    private void OnDestroy()
    {
        SetRunning(bRunning: false);
    }

    private void ClientStateRunning(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server set the state before sending, so it ignores its own broadcast (which would send
        // again).
        if (networkObject.IsServer()) { return; }
        SetRunning(reader.ReadBoolean());
    }
}
