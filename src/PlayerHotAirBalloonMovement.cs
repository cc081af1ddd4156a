/*
 * Flies a hot air balloon with its rigidbody: on the server, each fixed step pushes it up and
 * forward and turns it toward a yaw target, which the local driver sends from its camera by RPC.
 * Forward thrust scales with height above World geometry, and each step's movement is passed to
 * the engine sound while a driver is seated. Engine on and off events from the sibling balloon
 * component light and douse the burner particles.
 */
using UnityEngine;
using HawkNetworking;

public class PlayerHotAirBalloonMovement : PlayerVehicleAirMovement
{
    [SerializeField] Transform leverTransform;
    [SerializeField] Transform forcePoint;
    [SerializeField] ParticleSystem fireParticle;
    
    PlayerHotAirBalloonInput input;
    
    PlayerHotAirBalloon hotAirBalloon;
    
    PlayerHotAirBalloonSound hotAirBalloonSound;

    const float MaxUpForce = 50;
    const float MaxForwardForce = 50;
    /// <summary>
    /// Raycast range for the ground check; at this height or above, forward thrust is at full
    /// strength.
    /// </summary>
    const float DistanceFullSpeed = 30;

    byte RPC_SERVER_DRIVER_INPUT;
    
    Vector3 previousPositionForSound;
    

    int worldMask;

    /// <summary>
    /// Smoothed ground distance, moved toward the raycast result by at most Time.fixedDeltaTime per
    /// step, so about one unit per second of simulation.
    /// </summary>
    float currentDistance;

    protected override void Awake()
    {
        base.Awake();

        this.hotAirBalloon = GetComponent<PlayerHotAirBalloon>();
        this.hotAirBalloonSound = GetComponent<PlayerHotAirBalloonSound>();

        if (this.hotAirBalloon)
        {
            this.hotAirBalloon.onEngineTurnedOn += this.PlayEngineParticle;
            this.hotAirBalloon.onEngineTurnedOff += this.StopEngineParticle;
        }

        // Seeds the steering yaw with the balloon's current heading, so the server does not turn
        // it toward zero degrees before the first driver input arrives.
        this.input.cameraYAxis = HawkMathUtils.Clamp0360(this.transform.eulerAngles.y);

        this.worldMask = LayerMask.GetMask("World");
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_SERVER_DRIVER_INPUT = networkObject.RegisterRPC(ServerDriverInput);
    }

    protected override void FixedUpdate_Special()
    {
        if (networkObject == null)
            return;

        base.FixedUpdate_Special();

        // Nothing moves, sends or updates sound while no driver is seated. Only the server applies
        // forces, and SendInput itself returns unless this peer is the local driver.
        if (hotAirBalloon && hotAirBalloon.GetHotAirDriverController())
        {
            if (networkObject.IsServer())
                SimulateMovement();

            SendInput();

            UpdateSoundSpeed();
        }
    }

    void UpdateSoundSpeed()
    {
        if (!hotAirBalloonSound)
            return;

        // Calculate the distance between the object's position in the previous frame and the current frame
        Vector3 distance = this.transform.position - this.previousPositionForSound;
        this.previousPositionForSound = this.transform.position; // Update for the next frame

        this.hotAirBalloonSound.SetCurrentSpeed(distance.magnitude);
    }

    void PlayEngineParticle()
    {
        if (!fireParticle)
            return;

        if (fireParticle.isPlaying)
        {
            var fireParticleEmission = fireParticle.emission;
            if (fireParticleEmission.enabled)
                return;
        }

        // A running system whose emission was switched off by StopEngineParticle gets emission
        // back on itself and every child, keeping live particles; a stopped system is started from
        // scratch.
        if (fireParticle.isPlaying)
        {
            var particleSystems = fireParticle.GetComponentsInChildren<ParticleSystem>();

            for (int i = 0; i < particleSystems.Length; i++)
            {
                var particle = particleSystems[i];
                var particleEmission = particle.emission;
                particleEmission.enabled = true;
            }
        }
        else
        {
            fireParticle.Play();
        }
    }

    void StopEngineParticle()
    {
        if (!fireParticle)
            return;

        // Returns only when the system is stopped and its emission is already off. In every other
        // case emission is turned off, so live particles finish instead of vanishing.
        if (!fireParticle.isPlaying)
        {
            var fireParticleEmission = fireParticle.emission;
            if (!fireParticleEmission.enabled)
                return;
        }

        var particleSystems = fireParticle.GetComponentsInChildren<ParticleSystem>();

        for (int i = 0; i < particleSystems.Length; i++)
        {
            var particle = particleSystems[i];
            var particleEmission = particle.emission;
            particleEmission.enabled = false;
        }
    }

    protected virtual void SimulateMovement()
    {
        if (!rigidbody)
            return;

        float distance = 0;
        RaycastHit raycastHit;
        // Example: ground hit 12 units below gives 12; no hit within 30 units gives 30, and
        // currentDistance then creeps toward that value.
        if(Physics.Raycast(transform.position, Vector3.down, out raycastHit, DistanceFullSpeed, worldMask)) 
        {
            distance = raycastHit.distance;
        }
        else 
        {
            distance = DistanceFullSpeed;
        }

        distance = Mathf.Clamp(distance, 0, DistanceFullSpeed);
        currentDistance = Mathf.MoveTowards(currentDistance, distance, Time.fixedDeltaTime);
        // Example: currentDistance 15 gives multiplier 0.5 and a forward acceleration of 25, while
        // the upward push stays 50 at any height.
        float multiplier = currentDistance/DistanceFullSpeed;


        rigidbody.AddForceAtPosition(forcePoint.up * MaxUpForce, forcePoint.position, ForceMode.Acceleration);
        rigidbody.AddForceAtPosition(forcePoint.forward * MaxForwardForce * multiplier, forcePoint.position, ForceMode.Acceleration);

        Quaternion newRot = Quaternion.AngleAxis(input.cameraYAxis, Vector3.up);
        // Slerp by Time.fixedDeltaTime closes only a small fraction of the remaining yaw gap each
        // step, giving a gradual turn toward the camera heading.
        rigidbody.MoveRotation(Quaternion.Slerp(rigidbody.rotation, newRot, Time.fixedDeltaTime));
    }

    protected virtual void SendInput()
    {
        if (!hotAirBalloon || !hotAirBalloon.GetHotAirDriverController() || !hotAirBalloon.GetHotAirDriverController().IsLocal())
            return;

        GameplayCamera gameplayCamera = hotAirBalloon.GetHotAirDriverController().GetGameplayCamera();
        if (gameplayCamera)
        {
            CameraFocusVehicle cameraFocusVehicle = gameplayCamera.GetCameraFocus() as CameraFocusVehicle;
            if (cameraFocusVehicle)
            {
                this.input.cameraYAxis = cameraFocusVehicle.GetRotationEulers().y;

                // Sent unreliably every fixed step, so a lost packet is simply replaced by the
                // next one.
                this.networkObject.SendRPCUnreliable(this.RPC_SERVER_DRIVER_INPUT, RPCRecievers.Server, this.input.SerializeNonAlloc());
            }
        }
    }

    void ServerDriverInput(HawkNetReader reader, HawkRPCInfo info)
    {
        // Input is accepted only from the peer that owns the current driver's network object;
        // anything else is dropped.
        if (!hotAirBalloon || !hotAirBalloon.GetHotAirDriverController() || (hotAirBalloon.GetHotAirDriverController().networkObject.GetOwner() != info.sender))
            return;


        this.input = this.input.Deserialize(reader.ReadBytesAndSize());

    }
}
