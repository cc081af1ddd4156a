/*
 * Plays a one-shot sound for every peer when a player interacts. The interacting player's side
 * sends a request RPC to the server, and the server rebroadcasts a play RPC to everyone. Each
 * receiver then plays the sound at this object's position. The enter and exit callbacks do
 * nothing. The local interactor is told at once that the action request failed, whatever the
 * server then does.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class SoundActionInteract : HawkNetworkSubBehaviour, IActionEnterExitInteract
{
	[SerializeField]
	[EventRef]
	private string interactSound = "event:/Objects/Objects_DrumKit";

	private byte RPC_CLIENT_INTERACT;

	private byte RPC_SERVER_REQUEST_INTERACT;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_REQUEST_INTERACT = networkObject.RegisterRPC(ServerRequestInteract);
		RPC_CLIENT_INTERACT = networkObject.RegisterRPC(ClientInteract);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	private void Interact_Internal()
	{
		// An empty event path disables playback instead of erroring.
		if (!string.IsNullOrEmpty(interactSound))
		{
			RuntimeManager.PlayOneShot(interactSound, base.transform.position);
		}
	}

	public void RequestEnter(PlayerController playerController)
	{
		if (networkObject != null)
		{
			// Before the network object exists, no request is sent, but the failure report below
			// still happens.
			networkObject.SendRPC(RPC_SERVER_REQUEST_INTERACT, RPCRecievers.Server);
		}
		PlayerControllerInteractor playerControllerInteractor = playerController.GetPlayerControllerInteractor();
		if (playerControllerInteractor)
		{
			// Reported on every request, so the player is never left holding this action.
			playerControllerInteractor.OnFailedActionRequest(this);
		}
	}

	public void RequestExit(PlayerController playerController)
	{
	}

	public void ServerSuccessfullyEntered(PlayerController playerController)
	{
	}

	public void ServerSuccessfullyExited(PlayerController playerController)
	{
	}

	public void ServerFailedRequest(PlayerController playerController)
	{
	}

	public bool IsAvaliableToEnter(PlayerController playerController)
	{
		return true;
	}

	public string GetInteractString(PlayerController playerController)
	{
		return "Interact";
	}

	public bool IsInteractKeyDisplayed(PlayerController playerController)
	{
		return true;
	}

	public virtual int GetOrderID()
	{
		return 0;
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}

	private void ClientInteract(HawkNetReader reader, HawkRPCInfo info)
	{
		Interact_Internal();
	}

	private void ServerRequestInteract(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server does not play the sound directly, so every peer plays it through
		// ClientInteract.
		networkObject.SendRPC(RPC_CLIENT_INTERACT, RPCRecievers.Everyone);
	}
}
