/*
 * Rotates this transform and plays a looping mechanism sound while an assigned elevator moves. The
 * component's enabled flag holds the moving state. Update, which does the rotating, runs only
 * while enabled, and each change of state starts a new FMOD instance or ends the current one.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class ElevatorCoil : MonoBehaviour
{
    [SerializeField] private Elevator elevator;
    [SerializeField] private float rotatingSpeed = 100f;
    [SerializeField] private Vector3 rotatingAxis = Vector3.right;
    [SerializeField, EventRef] private string sound = "event:/Objects/Temple/Objects_RopeLift_Mechanism";
    [SerializeField] private bool bTriggerCue;

    private EventInstance soundInstance;

    private void Start()
    {
        if (elevator)
        {
            elevator.onMovingChanged += OnElevatorMovingChanged;
            OnElevatorMovingChanged(elevator.IsMoving());
        }
    }

    private void OnDestroy()
    {
        if (soundInstance.isValid())
        {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    private void OnElevatorMovingChanged(bool bMoving)
    {
        // Repeated reports of the same state are ignored, so no second sound instance is created.
        if (enabled == bMoving)
            return;

        enabled = bMoving;

        if (enabled)
        {
            if (!string.IsNullOrEmpty(sound))
            {
                soundInstance = RuntimeManager.CreateInstance(sound);
                if (soundInstance.isValid())
                {
                    soundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    soundInstance.start();
                }
            }
        }
        else
        {
            if (soundInstance.isValid())
            {
                // Either a cue trigger or a fade-out ends the sound. Releasing and clearing the
                // handle afterwards makes isValid false, so OnDestroy will not touch it again.
                if (bTriggerCue)
                {
                    soundInstance.triggerCue();
                }
                else
                {
                    soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                }

                soundInstance.release();
                soundInstance.clearHandle();
            }
        }
    }

    private void Update()
    {
        transform.Rotate(rotatingAxis * rotatingSpeed * Time.deltaTime, Space.Self);
    }
}
