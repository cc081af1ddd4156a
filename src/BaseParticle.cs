using FMOD.Studio;
using FMODUnity;
using UnityEngine;

/// <summary>
/// A particle effect: every ParticleSystem on this object and below it, with an optional sound.
/// ParticleManager pools instances per prefab; one that is no longer alive can be handed out again.
/// </summary>
public class BaseParticle : MonoBehaviour
{
    public System.Action<BaseParticle> onPlay;
    public System.Action<BaseParticle> onStop;

    [SerializeField]
    [EventRef]
    private string sound;

    /// <summary>
    /// Shared buffer for the live-particle check; one slot is enough to know whether any is left.
    /// </summary>
    private static ParticleSystem.Particle[] AliveParticleBuffer = new ParticleSystem.Particle[1];

    /// <summary>
    /// Filled on the first GetParticleSystems call and never refreshed, so systems added under this
    /// object later are not played, stopped or checked.
    /// </summary>
    private ParticleSystem[] particleSystems;
    /// <summary>
    /// Holds an empty handle until Play creates a sound, and again after ReleaseSound; every use
    /// checks isValid first.
    /// </summary>
    private EventInstance eventInstance;
    private SoundRoom soundRoom;
    /// <summary>
    /// The room the current sound was made in; the room manager files it under that room.
    /// </summary>
    private SoundRoom eventSoundRoom;

    /// <summary>
    /// Pooled instances are reused without being destroyed, so this is the only release point for a
    /// sound still held when the object goes.
    /// </summary>
    private void OnDestroy()
    {
        ReleaseSound();
    }

    /// <summary>
    /// Plays every system and starts the sound. onPrePlaySound gets the sound instance before it
    /// starts, to set its parameters.
    /// </summary>
    public virtual void Play(System.Action<EventInstance> onPrePlaySound = null)
    {
        // Playing again while playing goes on as it is, sound included.
        bool bWasPlaying = IsPlaying();

        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            // Each system is played on its own, so children are not played twice.
            systems[i].Play(false);
        }

        if (!bWasPlaying && !string.IsNullOrEmpty(sound))
        {
            // A replay starts a fresh sound; the previous one is left to finish.
            ReleaseSound();
            // The room is captured with the instance so that ReleaseSound hands it back under the
            // room it was made in, even if SetSoundRoom changes soundRoom later.
            eventSoundRoom = soundRoom;
            eventInstance = WobblySoundRoomManager.CreateInstance(eventSoundRoom, sound);
            // If the room manager gives no valid instance, nothing is attached or started, and
            // Stop and ReleaseSound skip it; OnPlay still runs.
            if (eventInstance.isValid())
            {
                RuntimeManager.AttachInstanceToGameObject(eventInstance, transform);
                onPrePlaySound?.Invoke(eventInstance);
                eventInstance.start();
            }
        }

        // Runs on every call, including a replay while already playing.
        OnPlay();
    }

    /// <summary>
    /// Stops emitting; particles already out live out their lifetime. The sound fades out.
    /// </summary>
    public void Stop()
    {
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            systems[i].Stop(false);
        }

        // The handle is kept after stopping, so the fading sound is released only by the next
        // fresh Play or by OnDestroy.
        if (eventInstance.isValid())
        {
            eventInstance.stop(STOP_MODE.ALLOWFADEOUT);
        }

        OnStop();
    }

    /// <summary>
    /// Takes the effect off its parent, so hiding or destroying the owner does not cut it short,
    /// plays it and destroys it once its longest system has run out.
    /// </summary>
    public void PlayAndDestroy()
    {
        // The world pose is kept, so the effect stays where its parent was.
        transform.SetParent(null, true);
        Play();
        // This object is destroyed, not pushed back to a pool. For example, a duration of 2 s and
        // a start lifetime up to 1.5 s give 3.5 s.
        Destroy(gameObject, GetLongestDuration());
    }

    protected virtual void OnPlay()
    {
        onPlay?.Invoke(this);
    }

    protected virtual void OnStop()
    {
        onStop?.Invoke(this);
    }

    /// <summary>
    /// True while any system is still emitting.
    /// </summary>
    public bool IsPlaying()
    {
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            if (systems[i].isPlaying)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True while any system is emitting or still has live particles.
    /// </summary>
    public bool IsAlive()
    {
        if (IsPlaying())
        {
            return true;
        }

        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            // A one-slot buffer makes GetParticles return 0 or 1, enough to tell whether any
            // particle is left.
            if (systems[i].GetParticles(AliveParticleBuffer) > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Seconds from Play until the longest system is done: its duration plus the longest life of
    /// its last particles.
    /// </summary>
    public float GetLongestDuration()
    {
        float longestDuration = 0.0f;
        ParticleSystem[] systems = GetParticleSystems();
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem.MainModule main = systems[i].main;
            // constantMax takes the upper end of a ranged lifetime. Start delay and simulation
            // speed are not added.
            longestDuration = Mathf.Max(longestDuration, main.duration + main.startLifetime.constantMax);
        }

        return longestDuration;
    }

    public ParticleSystem[] GetParticleSystems()
    {
        if (particleSystems == null)
        {
            // includeInactive is true, so systems on disabled children are cached as well.
            particleSystems = GetComponentsInChildren<ParticleSystem>(true);
        }

        return particleSystems;
    }

    public EventInstance GetEventInstance()
    {
        return eventInstance;
    }

    /// <summary>
    /// The room the next Play creates its sound in.
    /// </summary>
    public void SetSoundRoom(SoundRoom soundRoom)
    {
        // The sound already playing stays filed under its old room.
        this.soundRoom = soundRoom;
    }

    private void ReleaseSound()
    {
        if (eventInstance.isValid())
        {
            WobblySoundRoomManager.ReleaseInstance(eventSoundRoom, eventInstance);
        }

        // Runs even when the handle was already invalid, so the field is always empty after a
        // release.
        eventInstance.clearHandle();
    }
}


/// <summary>
/// Pairs a spawn point with a prefab and holds at most one pooled instance, from Pop until Push.
/// </summary>
[System.Serializable]
public class BaseParticleInstance
{
    public Transform spawnTransform;
    public BaseParticle particlePrefab;

    [System.NonSerialized] private BaseParticle instance;

    public void PopPlayPush(SoundRoom soundRoom = SoundRoom.None)
    {
        // A one-shot that is never stored in instance; it does nothing when the spawn point is
        // missing or inactive in the hierarchy, or the prefab is missing.
        if (spawnTransform && spawnTransform.gameObject.activeInHierarchy && particlePrefab)
        {
            ParticleManager.Instance.PopPlayPush(particlePrefab, spawnTransform.position, spawnTransform.rotation, 1, soundRoom);
        }
    }

    public void SetPlaying(bool bPlaying)
    {
        if (bPlaying) Play();
        else Stop();
    }

    public BaseParticle Pop()
    {
        // A second Pop without a Push logs an error and returns the instance already held.
        if (instance)
        {
            Debug.LogError("Particle already exists, You need to Push");
            return instance;
        }

        instance = ParticleManager.Instance.Pop(particlePrefab);
        if (instance)
        {
            // Parented with zero local offset and rotation, so the effect follows the spawn point.
            instance.transform.parent = spawnTransform;
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
        }

        return instance;
    }

    public void Push()
    {
        if (!instance) return;

        // When the manager is gone the reference is still dropped, and the object is not returned
        // to any pool.
        if (ParticleManager.InstanceExists)
        {
            ParticleManager.GetRawInstance().Push(particlePrefab, instance);
        }

        instance = null;
    }

    public void Play()
    {
        // Play pops an instance on demand, so Pop need not be called first.
        if (!instance) instance = Pop();
        if (instance) instance.Play();
    }

    public void Stop()
    {
        if (instance) instance.Stop();
    }

    public void StopAndClear()
    {
        if (instance)
        {
            // Stopped before the push; particles already out keep running, and the pool hands it
            // out again only once none are left.
            instance.Stop();
            Push();
        }
    }
}


[System.Serializable]
public class PlayParticleTimerData
{
    [Tooltip("Amount of time till the particle is played again")]
    public float seconds;

    [Tooltip("Whether the particle should have a random offset based upon the seconds played")]
    public bool bRandom;

    /// <summary>
    /// Not serialized, so it starts at zero on every load.
    /// </summary>
    [System.NonSerialized] public float playedTime;
}
