/*
 * Lets the server play one of two chair-movement sounds on every peer, attached to this object;
 * the server methods do nothing when networking is not set up or off the server.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class ConstructionRecycleMachineSeat : HawkNetworkBehaviour
{
	private byte RPC_CLIENT_PLAY_CHAIR1_SOUND;

	private byte RPC_CLIENT_PLAY_CHAIR2_SOUND;

	[SerializeField]
	[EventRef]
	private string chair1Sound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_ChairMove_OneBay";

	[SerializeField]
	[EventRef]
	private string chair2Sound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_ChairMove_TwoBay";

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PLAY_CHAIR1_SOUND = networkObject.RegisterRPC(ClientPlayChair1Sound);
		RPC_CLIENT_PLAY_CHAIR2_SOUND = networkObject.RegisterRPC(ClientPlayChair2Sound);
	}

	/// <summary>
	/// Server-only trigger; the RPC goes to All receivers so each peer plays the sound itself.
	/// </summary>
	public void ServerPlayChair1Sound()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_PLAY_CHAIR1_SOUND, RPCRecievers.All);
		}
	}

	public void ServerPlayChair2Sound()
	{
		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_PLAY_CHAIR2_SOUND, RPCRecievers.All);
		}
	}

	private void ClientPlayChair1Sound(HawkNetReader reader, HawkRPCInfo info)
	{
		// An empty event path skips playback.
		if (!string.IsNullOrEmpty(chair1Sound))
		{
			RuntimeManager.PlayOneShotAttached(chair1Sound, base.gameObject);
		}
	}

	private void ClientPlayChair2Sound(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!string.IsNullOrEmpty(chair2Sound))
		{
			RuntimeManager.PlayOneShotAttached(chair2Sound, base.gameObject);
		}
	}
}
