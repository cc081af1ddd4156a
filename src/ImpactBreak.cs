/*
 * Breaks this object when a collision's relative speed is at least 13. Only the server decides: it
 * hides the object, spawns the particle, tells clients to do the same by RPC, and destroys the
 * network object after one second. RPC registration and network start arrive through callbacks
 * added to a sibling HawkNetworkBehaviour.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(HawkNetworkBehaviour))]
[DisallowMultipleComponent]
public class ImpactBreak : MonoBehaviour
{
	private const float Impact = 13f;

	private byte RPC_CLIENT_BREAK;

	[SerializeField]
	private BaseParticle particlePrefab;

	[SerializeField]
	private Transform particleSpawn;

	private HawkNetworkObject networkObject;

	/// <summary>
	/// Keeps several collisions from breaking the object, sending the RPC or scheduling destruction
	/// more than once.
	/// </summary>
	private bool bBreaked;

	private void Awake()
	{
		HawkNetworkBehaviour networkBehaviour = GetComponent<HawkNetworkBehaviour>();
		if (networkBehaviour)
		{
			networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
			networkBehaviour.networkStart.AddCallback(NetworkStart);
		}
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_BREAK = networkObject.RegisterRPC(ClientBreak);
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	private void Break()
	{
		// Clients' collisions are ignored, as is anything before NetworkStart has stored
		// networkObject.
		if (networkObject == null || !networkObject.IsServer() || bBreaked)
		{
			return;
		}
		bBreaked = true;
		networkObject.SendRPC(RPC_CLIENT_BREAK, RPCRecievers.All);
		networkObject.Destroy(1f);
		Break_Internal();
	}

	private void Break_Internal()
	{
		base.gameObject.SetActive(value: false);
		if (particlePrefab)
		{
			if (!particleSpawn)
			{
				// Falls back to this object's own transform and keeps it for later calls.
				particleSpawn = base.transform;
			}
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(particlePrefab, particleSpawn.position, particleSpawn.rotation, 1f);
		}
	}

	private void OnCollisionEnter(Collision collision)
	{
		// A hit at 12.9 is ignored; one at exactly 13 breaks the object, because only speeds below
		// Impact are skipped.
		if (!(collision.relativeVelocity.magnitude < Impact))
		{
			Break();
		}
	}

	private void ClientBreak(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already ran Break_Internal inside Break, so it skips it here.
		if (!networkObject.IsServer())
		{
			Break_Internal();
		}
	}
}
