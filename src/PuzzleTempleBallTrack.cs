/*
 * Drives one boulder run and its audio. The Animator moves the track only on the server: Awake
 * disables it, NetworkStart enables it just on the server, and OnReachedStart switches it off
 * while a pause is requested, until ResumeBall turns it back on. The rolling sound is worked out
 * locally on every peer from how far the boulder rigidbody moved per sampling interval. The land
 * and splash one-shots are started on the server and played by clients through RPCs, and reaching
 * the end destroys the networked object on the server.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class PuzzleTempleBallTrack : HawkNetworkBehaviour {
    /// <summary>
    /// Seconds between rolling-sound samples, so distance is measured over this window and not per
    /// physics step.
    /// </summary>
    private const float UpdateIntervel = 0.1f;
    
    private byte RPC_CLIENT_PLAY_LANDED;
    private byte RPC_CLIENT_PLAY_SPLASH;

    [SerializeField]
    [EventRef]
    private string landSound = "event:/Objects/Temple/Objects_Boulder_Land";

    [SerializeField]
    [EventRef]
    private string ballSound = "event:/Objects/Temple/Objects_Boulder_Roll";

    [SerializeField]
    [EventRef]
    private string splashSound = "event:/Impacts/Impacts_BoulderSplash";

    [SerializeField]
    private SoundRoom soundRoom = SoundRoom.Temple_BoulderRun;

    [SerializeField]
    private float soundRoomFade = 3f;
    
    [SerializeField]
    private Rigidbody bolderRigidbody;

    private Animator animator;
    
    /// <summary>
    /// Set by PauseBallAtStart and cleared by ResumeBall; it is only read when the animation
    /// reports reaching the start.
    /// </summary>
    private bool bPauseAtStart;
    
    private Vector3 previousPosition;
    private EventInstance soundInstance;
    private float time;

    protected override void Awake() {
        base.Awake();
        animator = GetComponent<Animator>();
        if (animator) {
            animator.enabled = false;   
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);
        if (animator) {
            animator.enabled = networkObject.IsServer();
        }
    }

    /// <summary>
    /// Fades out and hands the rolling instance back to the sound room manager, so a destroyed
    /// track leaves no sound running.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy();

        if (soundInstance.isValid()) {
            soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
            WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_LANDED = networkObject.RegisterRPC(ClientPlayLanded);
        RPC_CLIENT_PLAY_SPLASH = networkObject.RegisterRPC(ClientPlaySplash);
    }
    
    private void FixedUpdate() {
        UpdateBallSound();
    }

    private void UpdateBallSound() {
        if (!bolderRigidbody) {
            return;
        }
        
        // Example: with a 0.1 s interval, a boulder that moved 0.5 units since the last sample
        // gives a distance of 0.5, which becomes RollingSpeed; under 0.01 units the sound is
        // stopped and released.
        if (Time.time - time >= UpdateIntervel) {
            time = Time.time;
            // Calculate Rolling sound based off capsule delta movement
            Vector3 current = bolderRigidbody.position;
            Vector3 delta = current - previousPosition;
            previousPosition = current;
            // Calculate how much the player is moving
            float distance = delta.magnitude;
            if (distance >= 0.01f) {
                if (!soundInstance.isValid()) {
                    soundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, ballSound, soundRoomFade);
                    if (soundInstance.isValid()) {
                        RuntimeManager.AttachInstanceToGameObject(soundInstance, bolderRigidbody.transform, bolderRigidbody);
                        soundInstance.start();
                    }
                }

                if (soundInstance.isValid()) {
                    soundInstance.setParameterByName("RollingSpeed", distance);
                }
            } else {
                if (soundInstance.isValid()) {
                    soundInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                    WobblySoundRoomManager.ReleaseInstance(soundRoom, soundInstance);
                    // Clearing the handle makes isValid false, so the next movement creates a
                    // fresh instance.
                    soundInstance.clearHandle();
                }
            }
        }
    }

    public void OnReachedEnd() {
        // Server only
        if (networkObject != null && networkObject.IsServer()) {
            // Respawn a new ball
            networkObject.Destroy();
        }
    }

    public void OnReachedStart() {
        // When reached start, pause the animation
        if (bPauseAtStart) {
            // The Animator stays off until ResumeBall turns it back on.
            animator.enabled = false;
        }
    }

    public void PauseBallAtStart() {
        bPauseAtStart = true;
    }

    public void ResumeBall() {
        bPauseAtStart = false;
        // Eenable the animation
        if (animator) {
            // Only the server animates; on clients this just clears the pause flag.
            animator.enabled = networkObject != null && networkObject.IsServer();
        }
    }

    public void PlayLand() {
        if (networkObject != null && networkObject.IsServer()) {
            // Sound only; the server sends to clients and plays nothing itself.
            networkObject.SendRPC(RPC_CLIENT_PLAY_LANDED, RPCRecievers.ClientOnly);
        }
    }

    public void PlaySplash() {
        if (networkObject != null && networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_PLAY_SPLASH, RPCRecievers.ClientOnly);
        }
    }

    private void ClientPlayLanded(HawkNetReader reader, HawkRPCInfo info) {
        if (bolderRigidbody) {
            WobblySoundRoomManager.PlayOneShotAttached(soundRoom, landSound, bolderRigidbody.gameObject);   
        }
    }

    private void ClientPlaySplash(HawkNetReader reader, HawkRPCInfo info) {
        if (bolderRigidbody) {
            WobblySoundRoomManager.PlayOneShot(soundRoom, splashSound, bolderRigidbody.transform.position);   
        }
    }
}
