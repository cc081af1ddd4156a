/*
 * Plays an FMOD Studio event while an animator state is active. On entry it creates an instance
 * through WobblySoundRoomManager and positions it. It uses an optional sound room and an optional
 * override transform, both found on the animator's GameObject. On exit it either triggers the
 * event's cue or stops it with a fade, then releases the instance and clears the handle. OnDestroy
 * stops any still-valid instance immediately.
 */
using UnityEngine;

public class SoundEmitterAnimationState : StateMachineBehaviour
{

    [SerializeField]
    [FMODUnity.EventRef]
    string sound;

    [SerializeField]
    bool bTriggerCue;

    [SerializeField]
    bool bAttached;

    [SerializeField]
    string overrideTransformKey;

    /// <summary>
    /// Valid only between a state entry and its exit; the isValid checks keep re-entry from
    /// starting a second instance.
    /// </summary>
    FMOD.Studio.EventInstance soundInstance;
    /// <summary>
    /// Set only when the room reference component exists, so otherwise it keeps its previous value,
    /// which starts as null. The same value is passed again on release.
    /// </summary>
    SoundRoomData soundRoomData;

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        if (!soundInstance.isValid())
        {
            // Create instance
            SoundEmitterAnimation_SoundRoomReference soundEmitterAnimationSoundRoomReference = animator.GetComponent<SoundEmitterAnimation_SoundRoomReference>();
            if (soundEmitterAnimationSoundRoomReference)
                soundRoomData = soundEmitterAnimationSoundRoomReference.GetSoundRoomData();

            Transform soundTransform = null;
            if (!string.IsNullOrEmpty(overrideTransformKey))
            {
                SoundEmitterAnimation_SoundTransformOverrideReference soundTransformOverrideReference = animator.GetComponent<SoundEmitterAnimation_SoundTransformOverrideReference>();
                if (soundTransformOverrideReference)
                    soundTransform = soundTransformOverrideReference.Get(overrideTransformKey);
            }

            // Falls back to the animator's own transform when no key is set, the component is
            // missing, or the key is unknown.
            if (!soundTransform)
                soundTransform = animator.transform;

            soundInstance = WobblySoundRoomManager.CreateInstance(soundRoomData, sound, 1.0f);
            // Start sound.
            if (bAttached)
                FMODUnity.RuntimeManager.AttachInstanceToGameObject(soundInstance, soundTransform, animator.transform.GetComponent<Rigidbody>());
            else
                soundInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(soundTransform.position));
            soundInstance.start();
        }
    }
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        if (soundInstance.isValid())
        {
            // A cue lets the event run past its sustain point and finish by itself, instead of
            // being stopped.
            if (bTriggerCue)
                soundInstance.triggerCue();
            else
                soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, soundInstance);
            // Clearing the handle makes isValid false, so the next entry creates a fresh instance.
            soundInstance.clearHandle();
        }
    }

    void OnDestroy()
    {
        // Stop sound instance.
        if (soundInstance.isValid())
        {
            // On destruction the sound cuts off without a fade.
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoomData, soundInstance);
        }
    }
}
