/*
 * Server-controlled on/off switch for a particle spray, exposed through IWobblySetBool. Set
 * broadcasts the new state as a buffered RPC so players who join later match, and each peer
 * applies it in Set_Internal.
 */
using HawkNetworking;
using UnityEngine;

public class JellyManBasementPipeSpray : HawkNetworkBehaviour, IWobblySetBool
{
	[SerializeField] private BaseParticle baseParticle;

	private byte RPC_CLIENT_SET_IS_ON;

	private bool bOn = false;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_IS_ON = networkObject.RegisterRPC(ClientSetIsOn);
	}

	public void Set(bool bValue)
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}

		// bOn changes only when the RPC is handled, so this compares against the last applied
		// state.
		bool bAlreadyInState = this.bOn == bValue;
		if (bAlreadyInState)
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_SET_IS_ON, true, RPCRecievers.All | RPCRecievers.Buffer, bValue);
	}

	public void Toggle()
	{
		Set(!bOn);
	}

	private void Set_Internal(bool bOn)
	{
		this.bOn = bOn;

		if (baseParticle)
		{
			if (bOn)
			{
				baseParticle.Play();
			}
			else
			{
				baseParticle.Stop();
			}
		}
	}

	private void ClientSetIsOn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		Set_Internal(reader.ReadBoolean());
	}
}
