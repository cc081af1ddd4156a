/*
 * Plays an FMOD event through WobblySoundRoomManager for the sound room set in the inspector,
 * started and stopped at the lifecycle moments picked for playEvent and stopEvent. Each Unity
 * lifecycle method passes its moment to HandleGameEvent, and Play or Stop can also be called
 * directly. Play reuses a valid instance or asks the room manager for a new one, attaching it to
 * the object when 3D. Stop and OnDestroy hand the instance back to the manager and clear the
 * handle.
 */
using FMODUnity;
using UnityEngine;

public class StudioEventEmitterRoom : MonoBehaviour {
    public enum EmitterGameEventRoom {
        None,
        ObjectStart,
        ObjectDestroy,
        ObjectEnable,
        ObjectDisable
    }

    [EventRef, SerializeField] private string eventPath = "";
    [SerializeField] private SoundRoom soundRoom;
    [SerializeField] private EmitterGameEventRoom playEvent;
    [SerializeField] private EmitterGameEventRoom stopEvent;
    [SerializeField] private bool allowFadeout = true;
    [SerializeField] private bool bIs3D = true;

    [SerializeField] private bool triggerOnce;
    protected FMOD.Studio.EventInstance instance;
    private bool hasTriggered;
    private bool isOneshot;

    public FMOD.Studio.EventInstance EventInstance {
        get { return instance; }
    }

    private void Start() {
        HandleGameEvent(EmitterGameEventRoom.ObjectStart);
    }

    /// <summary>
    /// HandleGameEvent runs first, so an emitter set to play on destroy still starts before the
    /// immediate stop and release.
    /// </summary>
    private void OnDestroy() {
        HandleGameEvent(EmitterGameEventRoom.ObjectDestroy);

        if (instance.isValid()) {
            instance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
            instance.clearHandle();
        }
    }

    private void OnEnable() {
        HandleGameEvent(EmitterGameEventRoom.ObjectEnable);
    }

    private void OnDisable() {
        HandleGameEvent(EmitterGameEventRoom.ObjectDisable);
    }

    /// <summary>
    /// Play is checked before Stop, so when both name the same moment the sound starts and stops at
    /// once; no lifecycle method here passes None.
    /// </summary>
    protected void HandleGameEvent(EmitterGameEventRoom gameEvent) {
        if (playEvent == gameEvent) {
            Play();
        }

        if (stopEvent == gameEvent) {
            Stop();
        }
    }

    public void Play() {
        // With triggerOnce set, only the first Play that passes the path check starts anything.
        if (triggerOnce && hasTriggered) {
            return;
        }

        if (string.IsNullOrEmpty(eventPath)) {
            return;
        }

        // Clears a stale handle before the validity checks below.
        if (!instance.isValid()) {
            instance.clearHandle();
        }

        if (isOneshot && instance.isValid()) {
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
            instance.clearHandle();
        }

        if (!instance.isValid()) {
            // A new instance comes from the room manager for this sound room.
            instance = WobblySoundRoomManager.CreateInstance(soundRoom, eventPath, 1f);

            if (bIs3D) {
                var rigidbody = GetComponent<Rigidbody>();
                var rigidbody2D = GetComponent<Rigidbody2D>();
                var transform = GetComponent<Transform>();
                // A 3D Rigidbody wins; otherwise the 2D one is used, which may be null.
                if (rigidbody) {
                    instance.set3DAttributes(RuntimeUtils.To3DAttributes(gameObject, rigidbody));
                    RuntimeManager.AttachInstanceToGameObject(instance, transform, rigidbody);
                }
                else {
                    instance.set3DAttributes(RuntimeUtils.To3DAttributes(gameObject, rigidbody2D));
                    RuntimeManager.AttachInstanceToGameObject(instance, transform, rigidbody2D);
                }
            }
        }

        // Runs for a new or a kept instance alike, so Play while sounding starts the kept instance
        // again.
        instance.start();

        hasTriggered = true;
    }

    public void Stop() {
        if (instance.isValid()) {
            // Clearing the handle afterwards makes the next Play create a fresh instance.
            instance.stop(allowFadeout ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT : FMOD.Studio.STOP_MODE.IMMEDIATE);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, instance);
            instance.clearHandle();
        }
    }

    public void SetParameter(string name, float value, bool ignoreseekspeed = false) {
        if (instance.isValid()) {
            instance.setParameterByName(name, value, ignoreseekspeed);
        }
    }

    public void SetParameter(FMOD.Studio.PARAMETER_ID id, float value, bool ignoreseekspeed = false) {
        if (instance.isValid()) {
            instance.setParameterByID(id, value, ignoreseekspeed);
        }
    }

    /// <summary>
    /// Any state other than STOPPED counts, including starting and stopping.
    /// </summary>
    public bool IsPlaying() {
        if (instance.isValid()) {
            FMOD.Studio.PLAYBACK_STATE playbackState;
            instance.getPlaybackState(out playbackState);
            return playbackState != FMOD.Studio.PLAYBACK_STATE.STOPPED;
        }

        return false;
    }
}
