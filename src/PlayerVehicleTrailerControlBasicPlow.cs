/*
 * Plow trailer. While its ground displacement impactor reports contact, particles and a looping
 * plowing sound run and the towing road vehicle is capped at 10 mph. The cap is reset when contact
 * ends or the trailer detaches. On the server only, a downward force that grows with speed is
 * applied each physics step.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerVehicleTrailerControlBasicPlow : PlayerVehicleTrailerControl
{
    /// <summary>
    /// Force per unit of speed: at 4 m/s the push is 50 * 4 = 200 along -up.
    /// </summary>
    const float DownForce = 50;

    [UnityEngine.SerializeField]
    ParticleSystem impactParticleSystem;

    [SerializeField]
    [FMODUnity.EventRef]
    string plowingSound = "event:/Vehicles/Farming_Plowing";

    MeshGroundDisplacementImpactor impactor;

    FMOD.Studio.EventInstance plowingSoundInstance;

    protected override void Awake()
    {
        base.Awake();

        impactor = GetComponent<MeshGroundDisplacementImpactor>();
        if (impactor)
        {
            impactor.onStartedGroundImpact += OnStartedGroundImpact;
            impactor.onFinishedGroundImpact += OnFinishedGroundImpact;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // On destruction the sound stops at once rather than fading.
        if (plowingSoundInstance.isValid())
        {
            plowingSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            plowingSoundInstance.release();
        }
    }

    void FixedUpdate()
    {
        // Forces are applied only on the server; other peers skip the step.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (rigidbody)
        {            
            rigidbody.AddForce(-transform.up * DownForce * rigidbody.velocity.magnitude);
        }
    }

    void OnStartedGroundImpact()
    {
        SetPlowingFX(true);
        
        // The cast gives null when there is no parent or the parent is not a road vehicle, and
        // then no cap is set.
        PlayerVehicleRoad parentRoad = GetParentVehicle() as PlayerVehicleRoad;
        if(parentRoad)
        {
            PlayerVehicleRoadMovement roadMovement = parentRoad.GetComponent<PlayerVehicleRoadMovement>();
            if(roadMovement)
            {
                roadMovement.SetTopSpeedMPH(10);
            }
        }
        
    }

    void OnFinishedGroundImpact()
    {
        SetPlowingFX(false);

        PlayerVehicleRoad parentRoad = GetParentVehicle() as PlayerVehicleRoad;
        if (parentRoad)
        {
            PlayerVehicleRoadMovement roadMovement = parentRoad.GetComponent<PlayerVehicleRoadMovement>();
            if (roadMovement)
            {
                roadMovement.Reset();
            }
        }
    }

    /// <summary>
    /// Resets the head's speed limit on detach if the parent is still readable. If it is already
    /// cleared, the cast gives null and nothing is reset.
    /// </summary>
    protected override void OnTrailerDisconnected()
    {
        base.OnTrailerDisconnected();

        PlayerVehicleRoad parentRoad = GetParentVehicle() as PlayerVehicleRoad;
        if (parentRoad)
        {
            PlayerVehicleRoadMovement roadMovement = parentRoad.GetComponent<PlayerVehicleRoadMovement>();
            if (roadMovement)
            {
                roadMovement.Reset();
            }
        }
    }

    protected override void OnStartControling(PlayerController driverController)
    {
        
    }

    protected override void OnStopControling(PlayerController driverController)
    {
       
    }

    void SetPlowingFX(bool bPlowing)
    {
        if(bPlowing)
        {
            if (impactParticleSystem)
            {
                impactParticleSystem.Play();
            }

            // A new instance is created only when none is valid, so repeated impact starts don't
            // stack sounds.
            if (!plowingSoundInstance.isValid())
            {
                plowingSoundInstance = FMODUnity.RuntimeManager.CreateInstance(plowingSound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(plowingSoundInstance, transform, rigidbody);
                plowingSoundInstance.start();
            }
        }
        else
        {
            if (impactParticleSystem)
            {
                impactParticleSystem.Stop();
            }

            if (plowingSoundInstance.isValid())
            {
                // Fades out, releases and clears the handle so the next start creates a fresh
                // instance.
                plowingSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                plowingSoundInstance.release();
                plowingSoundInstance.clearHandle();
            }
        }
    }
}
