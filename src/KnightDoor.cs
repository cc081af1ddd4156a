/*
 * Drives a stone door with Animator triggers on the server and broadcasts a moving-stone sound to
 * all peers through an RPC. Clients disable their Animator at network start, so only the server's
 * Animator runs the open and close animations. SetMovingSound acts only on the server, and
 * ClientSetMovingSound starts or ends an FMOD instance attached to the door base on every peer.
 */
using UnityEngine;

using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

[RequireComponent(typeof(Animator))]
public class KnightDoor : HawkNetworkBehaviour, IWobblySetBool {
    byte RPC_CLIENT_SET_MOVING_SOUND;

    /// <summary>
    /// Last requested state, used by Toggle to flip it.
    /// </summary>
    bool bOpen = false;

    [SerializeField, EventRef]
    private string doorSound = "event:/Objects/Objects_SwordCave_StoneDoor";
    [SerializeField]
    private GameObject doorBaseObject;
    private EventInstance soundInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);
        if(!networkObject.IsServer()) {
            Animator animator = GetComponent<Animator>();
            if(animator) {
                animator.enabled = false;
            }
        }
    }

    protected override void OnDestroy() {
        base.OnDestroy();

        if (soundInstance.isValid()) {
            soundInstance.stop(STOP_MODE.IMMEDIATE);
            soundInstance.release();
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_MOVING_SOUND = networkObject.RegisterRPC(ClientSetMovingSound);
    }

    public void StartMovingSound() {
        SetMovingSound(true);
    }

    public void StopMovingSound() {
        SetMovingSound(false);
    }

    public void SetMovingSound(bool bMoving) {
        // Has no effect on clients or before the network object exists.
        if(networkObject != null && networkObject.IsServer()) {
            networkObject.SendRPC(RPC_CLIENT_SET_MOVING_SOUND, RPCRecievers.All, bMoving);
        }
    }

	public void Toggle() {
		SetOpen(!bOpen);
	}

	public void Set(bool bValue) {
		SetOpen(bValue);
	}

	public void SetOpen(bool bOpen) {
		this.bOpen = bOpen;
		// bOpen is stored even when no Animator is found.
		Animator animator = GetComponent<Animator>();
		if(animator) {
			if(bOpen) {
				animator.SetTrigger("tOpen");
			} else {
				animator.SetTrigger("tClose");
			}
		}
	}

    private void ClientSetMovingSound(HawkNetReader reader, HawkRPCInfo info) {
        bool bPlayMovingSound = reader.ReadBoolean();
        if(bPlayMovingSound) {
            // A start is ignored while a sound is already playing or when no doorBaseObject is
            // set.
            if (!soundInstance.isValid() && doorBaseObject) {
                soundInstance = RuntimeManager.CreateInstance(doorSound);
                RuntimeManager.AttachInstanceToGameObject(soundInstance, doorBaseObject.transform);
                soundInstance.start();
            }
        } else {
            if (soundInstance.isValid()) {
                // triggerCue lets the FMOD event move past its sustain point instead of cutting
                // off, release frees it once it ends, and clearing the handle lets the next start
                // create a new instance.
                soundInstance.triggerCue();
                soundInstance.release();
                soundInstance.clearHandle();
            }
        }
    }
}
