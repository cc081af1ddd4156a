/*
 * Raises or lowers one floor platform through its Animator and plays a matching rise or fall
 * sound. The server runs the Animator and calls SetFloorRaised, which relays the new state to the
 * other peers; clients, whose Animator is disabled, apply it through ClientSetRaising. OnFloorFin
 * makes clients trigger the sound's cue and release it, so the next move can create a new
 * instance.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class PuzzleTempleFinalRoomFloorBit : HawkNetworkBehaviour {
    
    private byte RPC_CLIENT_SET_RAISING;
    private byte RPC_CLIENT_FIN_RAISING;

    private Animator animator;
    private bool bRaised;
    
    private EventInstance soundInstance;

    [SerializeField]
    [EventRef]
    string soundRaise = "event:/Objects/Temple/Objects_SimonSays_PlatformRise";
    [SerializeField]
    [EventRef]
    string soundFall = "event:/Objects/Temple/Objects_SimonSays_PlatformFall";
    
    protected override void Awake() {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_RAISING = networkObject.RegisterRPC(ClientSetRaising);
        RPC_CLIENT_FIN_RAISING = networkObject.RegisterRPC(ClientFinRaising);
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        if (soundInstance.isValid()) {
            soundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

        if (animator) {
            animator.enabled = networkObject.IsServer();    
        }
    }

    /// <summary>
    /// On clients, ClientSetRaising calls back into this method, and the IsServer check keeps them
    /// from sending the value on again.
    /// </summary>
    public void SetFloorRaised(bool bValue) {
        bRaised = bValue;

        if (animator) {
            animator.SetBool("bUp", bValue);
            animator.SetTrigger("tMoving");
        }

        if (networkObject != null && networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_SET_RAISING, RPCRecievers.AllExcludingSelf, bValue);
        }
        
        // A sound already in progress is kept, so a reverse move before ClientFinRaising clears
        // the handle still plays the earlier raise or fall event.
        if (!soundInstance.isValid()) {
            soundInstance = RuntimeManager.CreateInstance(bValue ? soundRaise : soundFall);
            RuntimeManager.AttachInstanceToGameObject(soundInstance, transform, rigidbody:null);
            soundInstance.start();
        }
    }

    public void OnFloorFin() {
        if (networkObject != null && networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_FIN_RAISING, RPCRecievers.ClientOnly);
        }
    }

    private void ClientSetRaising(HawkNetReader reader, HawkRPCInfo info) {
        // Server is already being controlled by its own animator.
        if (networkObject.IsServer()) {
            return;
        }
        bool bValue = reader.ReadBoolean();
        SetFloorRaised(bValue);
    }

    private void ClientFinRaising(HawkNetReader reader, HawkRPCInfo info) {
        if (soundInstance.isValid()) {
            // The cue moves the event on, and after release it can finish on its own; clearing the
            // handle lets SetFloorRaised create the next sound.
            soundInstance.triggerCue();
            soundInstance.release();
            soundInstance.clearHandle();
        }
    }

    public bool IsFloorRaised() {
        return bRaised;
    }
}
