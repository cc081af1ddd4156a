/*
 * Mirrors one FMOD event across local split-screen players. It holds an instance slot per Rewired
 * player and creates a player's instance once a gameplay camera with a studio listener is assigned
 * to that player, so only that listener hears it. Start, stop, cue, attach and parameter calls fan
 * out to every valid instance. The started and attached states are remembered so that later
 * instances catch up. Only the path constructor subscribes to camera events; CleanUpAll or the
 * finalizer removes those subscriptions and releases the instances.
 */
using FMOD.Studio;
using FMODUnity;
using Rewired;
using UnityEngine;

public class PlayerEventInstance {
    /// <summary>
    /// Indexed by local player id; a slot keeps a default, invalid handle until that player's
    /// camera arrives.
    /// </summary>
    private EventInstance[] instances;
    private System.Guid guid;

    /// <summary>
    /// Lets a late-created instance start too; cueing or stopping clears it.
    /// </summary>
    private bool bStartedAll;
    /// <summary>
    /// Once set, camera assignment no longer creates instances.
    /// </summary>
    private bool bCleanupAll;

    private new Transform transform;
    private new Rigidbody rigidbody;
    /// <summary>
    /// The stored transform and rigidbody are reused to attach instances created later.
    /// </summary>
    private bool bAttached;

    /// <summary>
    /// Sizes the array only; without the path constructor no instance is ever created.
    /// </summary>
    public PlayerEventInstance() {
        instances = new EventInstance[ReInput.players.playerCount];
    }

    public PlayerEventInstance(string path) : this() {
        guid = RuntimeManager.PathToGUID(path);

        UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.AddCallback(OnCameraAssigned);
        UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.AddCallback(OnCameraUnassigned);
        // Also runs the assignment handler for cameras already present.
        UnitySingleton<GameplayCameraManager>.Instance.IterateGameplayCameras(OnCameraAssigned);
    }

    /// <summary>
    /// Runs at garbage collection, removing the camera callbacks and releasing any remaining
    /// instances.
    /// </summary>
    ~PlayerEventInstance() {
        if (UnitySingleton<GameplayCameraManager>.InstanceExists) {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
        }

        CleanUpAll();
    }

    public void StartAll() {
        bStartedAll = true;
        foreach (EventInstance instance in instances) {
            Start(instance);
        }
    }

    public void TriggerCueAll() {
        bStartedAll = false;
        foreach (EventInstance instance in instances) {
            TriggerCue(instance);
        }
    }

    public void StopAll(FMOD.Studio.STOP_MODE stop) {
        bStartedAll = false;
        foreach (EventInstance instance in instances) {
            Stop(instance, stop);
        }
    }

    public void CleanUpAll() {
        bCleanupAll = true;
        if (UnitySingleton<GameplayCameraManager>.InstanceExists) {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
        }
        foreach (EventInstance instance in instances) {
            Cleanup(instance);
        }
    }

    public void AttachInstanceToGameObject(Transform transform, Rigidbody rigidbody) {
        bAttached = true;
        this.transform = transform;
        this.rigidbody = rigidbody;

        foreach (EventInstance instance in instances) {
            AttachInstanceToGameObject(instance, transform, rigidbody);
        }
    }

    private void AttachInstanceToGameObject(EventInstance eventInstance, Transform transform, Rigidbody rigidbody) {
        if (!eventInstance.isValid()) {
            return;
        }

        RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, rigidbody);
    }

    public void SetParameterByName(string name, float value) {
        foreach (EventInstance instance in instances) {
            if (instance.isValid()) {
                instance.setParameterByName(name, value);
            }
        }
    }

    public void SetParameterByID(PARAMETER_ID id, float value) {
        foreach (EventInstance instance in instances) {
            if (instance.isValid()) {
                instance.setParameterByID(id, value);
            }
        }
    }

    /// <summary>
    /// Targets one player's instance; a local player id outside the array throws
    /// IndexOutOfRangeException.
    /// </summary>
    public void SetParameterByID(PlayerController playerController, PARAMETER_ID id, float value) {
        int playerID = playerController.GetLocalPlayerid();
        EventInstance instance = instances[playerID];

        if (instance.isValid()) {
            instance.setParameterByID(id, value);
        }
    }

    public void SetParameterByName(PlayerController playerController, string name, float value) {
        int playerID = playerController.GetLocalPlayerid();
        EventInstance instance = instances[playerID];

        if (instance.isValid()) {
            instance.setParameterByName(name, value);
        }
    }

    private void Start(EventInstance eventInstance) {
        if (!eventInstance.isValid()) {
            return;
        }

        eventInstance.start();
    }

    private void TriggerCue(EventInstance eventInstance) {
        if (!eventInstance.isValid()) {
            return;
        }

        eventInstance.triggerCue();
    }

    private void Stop(EventInstance eventInstance, FMOD.Studio.STOP_MODE stop) {
        if (!eventInstance.isValid()) {
            return;
        }

        eventInstance.stop(stop);
    }

    private void Cleanup(EventInstance eventInstance) {
        if (!eventInstance.isValid()) {
            return;
        }

        // Releases the native event, then clears this copy of the handle.
        eventInstance.release();
        eventInstance.clearHandle();
    }

    /// <summary>
    /// A camera without a controller subscribes this handler to its controller event and is retried
    /// once the controller arrives; that subscription is then removed.
    /// </summary>
    private void OnCameraAssigned(GameplayCamera camera) {
        if (bCleanupAll) {
            return;
        }

        PlayerController playerController = camera.GetPlayerController();
        if (!playerController) {
            camera.onPlayerControllerAssigned += OnCameraAssigned;
            return;
        }

        camera.onPlayerControllerAssigned -= OnCameraAssigned;

        int playerId = playerController.GetLocalPlayerid();
        StudioListener studioListener = camera.GetStudioListener();
        if (studioListener) {
            EventInstance eventInstance = instances[playerId];
            if (!eventInstance.isValid()) {
                eventInstance = RuntimeManager.CreateInstance(guid);
                // The mask has only this listener's bit set; listener 2 gives mask 4.
                eventInstance.setListenerMask(1U << studioListener.ListenerNumber);

                if (playerId != 0) { //Set the same progress time
                    EventInstance mainInstance = instances[0];
                    // Copies player 0's timeline position so the new instance joins in step.
                    mainInstance.getTimelinePosition(out int time);
                    eventInstance.setTimelinePosition(time);
                }

                instances[playerId] = eventInstance;

                if (bAttached) {
                    AttachInstanceToGameObject(eventInstance, transform, rigidbody);
                }

                if (bStartedAll) {
                    Start(eventInstance);
                }
            }
        }

        // Splits volume across cameras: two cameras give 0.5 each, three about 0.33, applied to
        // every valid instance.
        float volume = 1.0f / UnitySingleton<GameplayCameraManager>.Instance.Count();

        for (var i = 0; i < instances.Length; i++) {
            EventInstance eventInstance = instances[i];
            if (eventInstance.isValid()) {
                eventInstance.setVolume(volume);
            }
        }
    }

    private void OnCameraUnassigned(GameplayCamera camera) {
        PlayerController playerController = camera.GetPlayerController();
        if (playerController) {
            int playerId = playerController.GetLocalPlayerid();
            Cleanup(instances[playerId]);
        }
    }

    /// <summary>
    /// Returns an invalid default handle for a null or non-local controller; otherwise the player's
    /// slot, which may still be invalid.
    /// </summary>
    public EventInstance GetEventInstance(PlayerController playerController) {
        if (playerController == null || !playerController.IsLocal()) {
            return default;
        }

        return instances[playerController.GetLocalPlayerid()];
    }
}
