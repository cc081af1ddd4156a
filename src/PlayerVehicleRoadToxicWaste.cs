/*
 * Drives a vehicle's visual wheel and steering transforms, horn particles and an optional extra
 * push from events raised by PlayerVehicleRoad and PlayerVehicleRoadMovement. NetworkStart
 * subscribes to engine-on, engine-off and horn-state callbacks, and to onAccelerate when
 * rocketTransform is set. Engine-on starts one coroutine that each frame spins wheelTransforms by
 * speed and eases steerTransforms toward the steer angle, exiting once the engine is off.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

public class PlayerVehicleRoadToxicWaste : HawkNetworkSubBehaviour
{
    [SerializeField]
    private Transform[] wheelTransforms;
    [SerializeField]
    private Transform[] steerTransforms;
    [SerializeField]
    private Transform realWheelTransform;
    [SerializeField]
    private Transform realSteerTransform;
    [SerializeField]
    private BaseParticle[] hornParticles;
    [SerializeField]
    private Transform rocketTransform;
    [SerializeField]
    private float force = 10.0f;

    private PlayerVehicleRoad playerVehicleRoad;
    private PlayerVehicleRoadMovement roadMovement;
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
        playerVehicleRoad.onEngineOn.AddCallback(OnEngineOn);
        playerVehicleRoad.onEngineOff.AddCallback(OnEngineOff);

        playerVehicleRoad.onHornStateChanged.AddCallback(OnHornChanged);

        roadMovement = GetComponent<PlayerVehicleRoadMovement>();

        // Covers an engine that is already on when this component starts.
        if (playerVehicleRoad.IsEngineOn())
        {
            OnEngineOn();
        }

        if (rocketTransform)
        {
            GetComponent<PlayerVehicleRoadMovement>().onAccelerate += OnAccelerate;
        }
    }

    private void OnAccelerate(Rigidbody rigidbody, float accelerate)
    {
        // Only forward input pushes; e.g. force 10 and input 0.5 give acceleration 5 along
        // rocketTransform.forward plus 0.5 upward, independent of mass.
        if (rocketTransform && accelerate > 0.0f)
        {
            rigidbody.AddForce(rocketTransform.forward * force * accelerate, ForceMode.Acceleration);
            rigidbody.AddForce(Vector3.up * force * 0.1f * accelerate, ForceMode.Acceleration);
        }
    }

    private void OnHornChanged(bool bHorn)
    {
        // Every horn particle is played or stopped to match the state.
        for (int i = 0; i < hornParticles.Length; i++)
        {
            if (bHorn)
            {
                hornParticles[i].Play();
            }
            else
            {
                hornParticles[i].Stop();
            }
        }
    }

    Coroutine updateCoroutine;
    private void OnEngineOn()
    {
        // The null check keeps a single loop if engine-on fires repeatedly.
        if (updateCoroutine == null)
        {
            updateCoroutine = StartCoroutine(UpdateEnumerator());
        }
    }
    /// <summary>
    /// No teardown needed: the loop checks IsEngineOn each frame and ends itself.
    /// </summary>
    private void OnEngineOff()
    {
    }

    /// <summary>
    /// Accumulated angles in degrees, kept across frames and across coroutine restarts.
    /// </summary>
    float localXRotation, localYRotation;
    private IEnumerator UpdateEnumerator()
    {
        while (playerVehicleRoad.IsEngineOn())
        {
            // Yielding first means updates start next frame and the engine check runs after every
            // frame.
            yield return null;
            
            float speedMph = roadMovement.GetCurrentSpeed();
            // Spin of 50 degrees per speed unit per second; e.g. 20 mph over a 0.02 s frame adds
            // 20 degrees.
            localXRotation += speedMph * Time.deltaTime * 50;

            float steerAngle = roadMovement.GetCurrentSteerAngle();
            // LerpAngle eases toward the steer angle by deltaTime*10 per frame, taking the short
            // way around 360.
            localYRotation = Mathf.LerpAngle(localYRotation, steerAngle, Time.deltaTime * 10.0f);

           
            // Local rotations are overwritten, so wheels carry only the spin and steer transforms
            // only the yaw.
            Quaternion newXRotation = Quaternion.AngleAxis(localXRotation, Vector3.right);
            
            Quaternion newYRotation = Quaternion.AngleAxis(localYRotation, Vector3.up);
            for (int i = 0; i < steerTransforms.Length; i++)
            {
                steerTransforms[i].localRotation = newYRotation;
            }

            for (int i = 0; i < wheelTransforms.Length; i++)
            {
                wheelTransforms[i].localRotation = newXRotation;
            }
        }

        // Cleared so OnEngineOn can start a new loop when the engine comes back on.
        updateCoroutine = null;
    }
}
