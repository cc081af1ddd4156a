/*
 * Plays one FMOD event instance per component, if collider triggers are enabled. The sound starts
 * when the first local player enters the trigger and is stopped or cue-triggered when the last one
 * leaves. Play creates the instance through the virtual CreateInstance, places it, applies
 * optional min and max distance overrides and then starts it. The instance is either attached to
 * this transform or fixed at the transform's current pose. Stop and TriggerCue release the
 * instance through the virtual ReleaseInstance and clear the handle, so a later Play can build a
 * new one; subclasses replace creation and release.
 */
using FMOD.Studio;
using FMODUnity;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[ExecuteInEditMode]
public class WobblySoundEmitter : WobblyPlayerCharacterTrigger
{
    public Action<WobblySoundEmitter> onPlay;
    public Action<WobblySoundEmitter> onStop;

    [SerializeField][EventRef] protected string soundEvent;
    [SerializeField] protected bool bOverride = false;
    [SerializeField][Range(0, 5000)] protected float overrideMinDistance = 10;
    [SerializeField][Range(0, 5000)] protected float overrideMaxDistance = 100;
    [SerializeField] protected bool bUseColliderTriggers = true;
    [SerializeField][Tooltip("Whether to use TriggerCue on exit trigger")] private bool bTriggerCue = false;
    [SerializeField] protected bool bAttach = false;

    /// <summary>
    /// Handle to the current instance. It reads as invalid when nothing is playing, which Play,
    /// Stop and TriggerCue use as their guard.
    /// </summary>
    protected EventInstance soundInstance;

    protected override void Awake()
    {
        base.Awake();
    }

    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Audio");
    }

    protected virtual EventInstance CreateInstance(string path)
    {
        return RuntimeManager.CreateInstance(soundEvent);
    }

    public void Play()
    {
        // Allows one instance at a time, so calling Play while a sound is playing does nothing.
        if (soundInstance.isValid())
        {
            return;
        }

        soundInstance = CreateInstance(soundEvent);

        if (soundInstance.isValid())
        {
            if (bAttach)
            {
                // An attached instance follows the transform as it moves; otherwise the position
                // is set once here.
                RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, GetComponent<Rigidbody>());
            }
            else
            {
                soundInstance.set3DAttributes(transform.To3DAttributes());
            }

            if (bOverride)
            {
                soundInstance.setProperty(EVENT_PROPERTY.MINIMUM_DISTANCE, overrideMinDistance);
                soundInstance.setProperty(EVENT_PROPERTY.MAXIMUM_DISTANCE, overrideMaxDistance);
            }

            onPlay?.Invoke(this);

            soundInstance.start();
        }
    }

    public void TriggerCue()
    {
        if (!soundInstance.isValid())
        {
            return;
        }

        // The cue lets the event continue past its sustain point. Releasing it and clearing the
        // handle hands the event to FMOD without stopping it.
        soundInstance.triggerCue();
        ReleaseInstance(soundInstance);
        soundInstance.clearHandle();
    }

    public void Stop(STOP_MODE mode = STOP_MODE.ALLOWFADEOUT)
    {
        if (!soundInstance.isValid())
        {
            return;
        }

        onStop?.Invoke(this);

        soundInstance.stop(mode);
        ReleaseInstance(soundInstance);
        soundInstance.clearHandle();
    }

    protected virtual void ReleaseInstance(EventInstance eventInstance)
    {
        eventInstance.release();
    }

    protected override void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (bUseColliderTriggers)
        {
            Play();
        }

        base.OnFirstLocalPlayerEnter(playerCharacter);
    }

    protected override void OnLastLocalPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnLastLocalPlayerExit(playerCharacter);

        if (bUseColliderTriggers)
        {
            if (bTriggerCue)
            {
                TriggerCue();
            }
            else
            {
                Stop();
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Destruction cuts the sound immediately, while OnDisable lets it fade out; both return
        // early if nothing is playing.
        Stop(STOP_MODE.IMMEDIATE);
    }

    private void OnDisable()
    {
        Stop();
    }

    public string GetSoundEvent()
    {
        return soundEvent;
    }

    public bool IsOverride()
    {
        return bOverride;
    }

    public float GetOverrideMinDistance()
    {
        return overrideMinDistance;
    }

    public float GetOverrideMaxDistance()
    {
        return overrideMaxDistance;
    }

    public EventInstance GetEventInstance()
    {
        return soundInstance;
    }

    protected virtual void OnDrawGizmos()
    {
        Gizmos.DrawIcon(transform.position, "FMODEmitter");
    }

    protected virtual void OnDrawGizmosSelected()
    {
        if (bOverride)
        {
            Gizmos.color = Color.white;

            Gizmos.DrawWireSphere(transform.position, overrideMinDistance);
            Gizmos.DrawWireSphere(transform.position, overrideMaxDistance);
        }
    }
}
