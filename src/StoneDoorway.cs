/*
 * Opens and closes a door by setting an animator bool. Only the server's animator runs; clients
 * switch theirs off. The open state changes through Toggle, Set, or a trigger that opens on the
 * first player's entry and closes on the last player's exit. PlayDoorMoving and StopDoorMoving
 * start and end an FMOD loop attached to the door. When they run on the server, the moving state
 * is relayed to other peers by RPC.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class StoneDoorway : HawkNetworkBehaviour, IWobblySetBool
{
	[SerializeField]
	[EventRef]
	private string doorSound = "event:/Objects/Objects_JungleCaveDoor";

	private byte RPC_CLIENT_SET_DOOR_MOVING;

	[SerializeField]
	private Transform doorTransform;

	[SerializeField]
	private Rigidbody doorRigidbody;

	[SerializeField]
	private WobblyPlayerCharacterTrigger colliderTrigger;

	private Animator animator;

	private bool bDoorOpen;

	private EventInstance doorSoundInstance;

	protected override void Awake()
	{
		base.Awake();
		animator = GetComponent<Animator>();
		if (colliderTrigger)
		{
			// These trigger events are server-side, so the door opens while any player is inside
			// and closes when the last one leaves.
			colliderTrigger.onServerFirstPlayerEnter += delegate
			{
				SetDoorOpen(bDoorOpen: true);
			};
			colliderTrigger.onServerLastPlayerExit += delegate
			{
				SetDoorOpen(bDoorOpen: false);
			};
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_DOOR_MOVING = networkObject.RegisterRPC(ClientSetDoorMoving);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (!networkObject.IsServer() && animator)
		{
			// Clients keep their animator disabled, so only the server's animator drives the door.
			animator.enabled = false;
		}
	}

	public void ToggleDoor()
	{
		// Not server-guarded; on a client it only flips the local flag, because SetDoorOpen
		// touches the animator only on the server.
		SetDoorOpen(!bDoorOpen);
	}

	public void Toggle()
	{
		ToggleDoor();
	}

	public void Set(bool bValue)
	{
		if (!(networkObject == null) && networkObject.IsServer())
		{
			SetDoorOpen(bValue);
		}
	}

	public void SetDoorOpen(bool bDoorOpen)
	{
		// Repeated requests for the current state are ignored, so the animator bool is set only on
		// real changes.
		if (this.bDoorOpen != bDoorOpen)
		{
			this.bDoorOpen = bDoorOpen;
			if (networkObject != null && networkObject.IsServer() && animator)
			{
				animator.SetBool("bOpened", bDoorOpen);
			}
		}
	}

	public void PlayDoorMoving()
	{
		SetDoorMoving(bDoorMoving: true);
	}

	public void StopDoorMoving()
	{
		SetDoorMoving(bDoorMoving: false);
	}

	public void SetDoorMoving(bool bDoorMoving)
	{
		if (!doorTransform)
		{
			return;
		}
		if (bDoorMoving)
		{
			// The validity check stops a second start from creating overlapping sound instances.
			if (!doorSoundInstance.isValid())
			{
				doorSoundInstance = RuntimeManager.CreateInstance(doorSound);
				RuntimeManager.AttachInstanceToGameObject(doorSoundInstance, doorTransform, doorRigidbody);
				doorSoundInstance.start();
			}
		}
		else if (doorSoundInstance.isValid())
		{
			// The cue lets the FMOD event move past its sustain point, and release frees it once
			// it finishes. clearHandle makes isValid false so the next start creates a fresh
			// instance.
			doorSoundInstance.triggerCue();
			doorSoundInstance.release();
			doorSoundInstance.clearHandle();
		}
		if (networkObject != null && networkObject.IsServer())
		{
			// Sent only from the server; ClientSetDoorMoving ignores the call on the server as
			// well.
			networkObject.SendRPC(RPC_CLIENT_SET_DOOR_MOVING, RPCRecievers.EveryoneExceptOwner, bDoorMoving);
		}
	}

	private void ClientSetDoorMoving(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			SetDoorMoving(reader.ReadBoolean());
		}
	}
}
