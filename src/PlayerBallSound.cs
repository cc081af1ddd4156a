/*
 * Plays the ball vehicle's sounds. A looping rolling sound runs locally while the ball moves over
 * ground. Impact and bounce one-shots are triggered on the server through Impact and Bounce and
 * sent to clients by unreliable RPC. Grounding is sampled every 0.1 seconds with a sphere at the
 * movement component's center and jump radius. Speed is measured from how far the transform moved
 * since the last physics step.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using HawkNetworking;

public class PlayerBallSound : PlayerVehicleSound
{
    [SerializeField, EventRef] string impactSound = "event:/Impacts/Impacts_HamsterBall";
    [SerializeField, EventRef] string bounceSound = "event:/Objects/Objects_HamsterBall_Bounce";
    [SerializeField, EventRef] string movementSound = "event:/Objects/Objects_HamsterBall_Moving";
    const float GroundCheckInterval = 0.1f;

    /// <summary>
    /// These ids are assigned in RegisterRPCs; the server sends with them, and clients dispatch to
    /// ClientImpactSound and ClientBounceSound.
    /// </summary>
    byte RPC_CLIENT_IMPACT_SOUND;
    byte RPC_CLIENT_BOUNCE_SOUND;

    Vector3 previousPosition;
    EventInstance movementInstance;

    float lastMovedTime = 0f;

    LayerMask floorMask;
    bool bIsGrounded = false;
    float groundTime = 0f;

    PlayerBallMovement movement;
    float currentSpeed = 0f;

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        movement = GetComponent<PlayerBallMovement>();
        previousPosition = transform.position;
        floorMask = LayerMask.GetMask("World", "Road", "Building", "Default", "Terrain");
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_IMPACT_SOUND = networkObject.RegisterRPC(ClientImpactSound);
        RPC_CLIENT_BOUNCE_SOUND = networkObject.RegisterRPC(ClientBounceSound);
    }

    void OnDestroy()
    {
        if (movementInstance.isValid())
        {
            movementInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            movementInstance.release();
        }
    }

    public void Impact (float vehicleSpeed)
    {
        if (networkObject == null)
            return;
        if (!networkObject.IsServer())
            return;
        // Only the server sends, and clients read the speed back as a single float.
        networkObject.SendRPCUnreliable(RPC_CLIENT_IMPACT_SOUND, RPCRecievers.Clients, vehicleSpeed);
    }

    public void Bounce ()
    {
        if (networkObject == null)
            return;
        if (!networkObject.IsServer())
            return;
        networkObject.SendRPCUnreliable(RPC_CLIENT_BOUNCE_SOUND, RPCRecievers.Clients);
    }

    void FixedUpdate()
    {
        if (networkObject == null)
            return;
        if (Time.time - groundTime >= GroundCheckInterval)
        {
            groundTime = Time.time;
            if (Physics.CheckSphere(movement.GetCenterTransform().position, movement.GetJumpRadius(), floorMask, QueryTriggerInteraction.Ignore))
            {
                bIsGrounded = true;
            }
            else
            {
                bIsGrounded = false;
            }
        }

        //Acquire velocity
        Vector3 velocity = transform.position - previousPosition;
        float velocityMag = velocity.magnitude;
        // The smoothed speed moves at most fixedDeltaTime·10 per step toward the measured value,
        // which is 0.2 per step at 0.02 s.
        currentSpeed = Mathf.MoveTowards(currentSpeed, velocityMag, Time.fixedDeltaTime * 10f);


        //Play loop sound when moving
        if (currentSpeed >= 0.01f && bIsGrounded)
        {
            lastMovedTime = Time.time;
            if (!movementInstance.isValid()) {
                movementInstance = RuntimeManager.CreateInstance(movementSound);
                RuntimeManager.AttachInstanceToGameObject(movementInstance, this.transform, rigidbody);
                movementInstance.start();
            }
            if (movementInstance.isValid())
            {
                // Scaled by 100, so a displacement of 0.1 per step becomes a VehicleSpeed of 10.
                movementInstance.setParameterByName("VehicleSpeed", currentSpeed * 100f);
            }
        }
        else if (Time.time - lastMovedTime >= 0.2f)
        {
            lastMovedTime = Time.time;
            if (movementInstance.isValid())
            {
                movementInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                movementInstance.release();
                movementInstance.clearHandle();
            }
        }

        previousPosition = transform.position;
    }

    void ClientImpactSound (HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(impactSound))
            return;
        float vehicleSpeed = reader.ReadSingle();

        EventInstance instance = RuntimeManager.CreateInstance(impactSound);
        if (instance.isValid())
        {
            instance.setParameterByName("VehicleSpeed", vehicleSpeed);
            instance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            instance.start();
            // The instance is released right after starting, so FMOD frees it once it finishes
            // playing.
            instance.release();
        }
    }

    void ClientBounceSound (HawkNetReader reader, HawkRPCInfo info)
    {
        if (string.IsNullOrEmpty(bounceSound))
            return;
        PlayOneShot(bounceSound);
    }

    void OnDrawGizmosSelected()
    {
        // Fetched here as well, because editor gizmos can draw before NetworkStart has run.
        movement = GetComponent<PlayerBallMovement>();
        if (!movement)
            return;
        Gizmos.color = Color.blue;
        Gizmos.DrawLine(movement.GetCenterTransform().position, movement.GetCenterTransform().position + Vector3.down * (movement.GetJumpRadius() * 0.5f));
    }
}
