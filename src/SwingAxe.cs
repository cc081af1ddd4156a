/*
 * Drives a swinging blade through an animator bool. The animator runs only on the server, which
 * starts the swing if bSwingOnAwake is set. PlaySwingSound works only on the server and broadcasts
 * an RPC, so every peer plays the sound at the blade. OnAxeCollisionEnter kills any player
 * character whose body the blade touches.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class SwingAxe : HawkNetworkBehaviour
{
	[SerializeField]
	private bool bSwingOnAwake;

	[SerializeField]
	[EventRef]
	private string swingSound = "event:/Objects/Temple/Objects_SwingingBlade";

	private byte RPC_CLIENT_PLAY_SWING_SOUND;

	private Animator animator;

	protected override void Awake()
	{
		base.Awake();
		animator = GetComponent<Animator>();
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Clients always pass false; only the server can start the swing here.
		SetSwinging(bSwingOnAwake && networkObject.IsServer());
		if (animator)
		{
			// Clients keep the animator off, so only the server animates the blade.
			animator.enabled = networkObject.IsServer();
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PLAY_SWING_SOUND = networkObject.RegisterRPC(ClientPlaySwingSound);
	}

	public void PlaySwingSound()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			// Ignored on clients; the server also hears its own broadcast through Everyone.
			networkObject.SendRPC(RPC_CLIENT_PLAY_SWING_SOUND, RPCRecievers.Everyone);
		}
	}

	public void SetSwinging(bool bSwinging)
	{
		if (animator)
		{
			animator.SetBool("bSwinging", bSwinging);
		}
	}

	public void OnAxeCollisionEnter(CollisionEvent collisionEvent, Collision collision)
	{
		// The body is looked up on the hit object or its parents, and the character is killed with
		// 2f as the argument.
		PlayerBody playerBody = UnityExtensions.GetComponentElseParent<PlayerBody>(collision.gameObject);
		if (playerBody)
		{
			PlayerCharacter playerCharacter = playerBody.GetPlayerCharacter();
			if (playerCharacter)
			{
				playerCharacter.Kill(2f);
			}
		}
	}

	private void ClientPlaySwingSound(HawkNetReader reader, HawkRPCInfo info)
	{
		RuntimeManager.PlayOneShot(swingSound, base.transform.position);
	}
}
