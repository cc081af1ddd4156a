/*
 * Extends road movement with a cab that turns on a ConfigurableJoint. Each simulated input step
 * aims the joint's target rotation from the latest camera yaw. Each physics step compares the
 * cab's local rotation with the previous step to start or stop a rotation sound. The sound
 * instance is released when the vehicle is disabled or destroyed.
 */
using FMODUnity;
using UnityEngine;

public class PlayerVehicleWreckingBallMovement : PlayerVehicleRoadMovement
{
    [SerializeField, FMODUnity.EventRef]
    string cabRotateSound = "event:/Vehicles/WreckingBall_Rotate";

    [SerializeField]
    ConfigurableJoint cabJoint;

    PlayerVehicleWrecklingBallInput wreckingBallInput;

    Quaternion startRotation;
    FMOD.Studio.EventInstance cabRotateSoundInstance;
    Quaternion previousCabRotation;

    protected override void Awake()
    {
        base.Awake();

        // Rest rotation of the cab, captured before any input; every target rotation is built
        // relative to it.
        startRotation = cabJoint.transform.localRotation;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (cabRotateSoundInstance.isValid())
        {
            cabRotateSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            cabRotateSoundInstance.release();
        }
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        wreckingBallInput = GetComponent<PlayerVehicleWrecklingBallInput>();
    }

    protected override void OnSimulateVehicleInput(VehicleRoadInput input)
    {
        base.OnSimulateVehicleInput(input);

        VehicleWreckingBallInput wreckingBallInput = this.wreckingBallInput.GetLatestInput();

        // Yaw is added to a 180-degree base around the up axis. Example: cameraY 0 turns the cab
        // 180 degrees from rest, cameraY 90 gives 270.
        cabJoint.targetRotation = startRotation * Quaternion.AngleAxis(180f + wreckingBallInput.cameraY, Vector3.up);
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        if (bVehicleEnabled == false && cabRotateSoundInstance.isValid())
        {
            cabRotateSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            cabRotateSoundInstance.release();
            cabRotateSoundInstance.clearHandle();
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        UpdateCabSound();
    }

    void UpdateCabSound()
    {
        Quaternion localRotation = cabJoint.transform.localRotation;

        // A turn of at least 0.01 degrees since the last physics step counts as rotating; a new
        // instance is created only when none is valid, so a running sound is not restarted each
        // step.
        if(Quaternion.Angle(localRotation, previousCabRotation )>= 0.01f)
        {
            if(cabRotateSoundInstance.isValid() == false)
            {
                cabRotateSoundInstance = FMODUnity.RuntimeManager.CreateInstance(cabRotateSound);
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(cabRotateSoundInstance, cabJoint.transform);

                cabRotateSoundInstance.start();
            }
        }
        else
        {
            if(cabRotateSoundInstance.isValid())
            {
                cabRotateSoundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                cabRotateSoundInstance.release();
                // clearHandle makes isValid return false, so the next rotation creates a fresh
                // instance.
                cabRotateSoundInstance.clearHandle();
            }
        }

        previousCabRotation = localRotation;
    }
}
