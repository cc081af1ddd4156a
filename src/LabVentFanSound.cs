/*
 * Animation events create and start a 3D FMOD fan sound at this object's position, then trigger
 * its cue and release it so it can play out and free itself.
 */
using FMOD.Studio;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class LabVentFanSound : MonoBehaviour
{
    [SerializeField]
    [EventRef]
    private string sound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_LargeFan";

    private EventInstance fanSoundInstance;

    private void AnimationEvent_StartSound()
    {
        // Guard against a second instance if the start event fires again; the position is set once
        // at creation.
        if (!fanSoundInstance.isValid())
        {
            fanSoundInstance = RuntimeManager.CreateInstance(sound);
            fanSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
            fanSoundInstance.start();
        }
    }

    private void AnimationEvent_TriggerCueAndReleaseSound()
    {
        if (fanSoundInstance.isValid())
        {
            // triggerCue lets the event move past its sustain point, and release frees it when
            // playback ends. clearHandle makes isValid false so the next start creates a new
            // instance.
            fanSoundInstance.triggerCue();
            fanSoundInstance.release();
            fanSoundInstance.clearHandle();
        }
    }
}
