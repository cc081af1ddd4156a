/*
 * Replaces a static tree with a falling physics tree after three hand-tool hits. On the server,
 * each HandTool collision at least half a second after the last counted one counts as a hit, pops
 * a particle and sends the hit point to the other peers. The last hit spawns the dynamic prefab,
 * pushes it over, and sends the cutdown and chopped RPCs. Every peer then hides the static tree
 * and disables this component; clients first wait until the spawned object's network ID is
 * available. On the server, onTreeChopped receives this tree and the spawned behaviour.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class LumberTree : HawkNetworkBehaviour
{
	[SerializeField]
	private GameObject lumberTreeDynamicPrefab;
	[SerializeField]
	private GameObject lumberTreeGameObject;

	[SerializeField]
	[FMODUnity.EventRef]
	private string treeChoppedSound = "event:/Objects/WoodcutterJob/Objects_TreeChopped";

	[SerializeField]
	private BaseParticle handToolHitParticlePrefab;

	/// <summary>
	/// Impulse size, in force units, used to tip the spawned tree over.
	/// </summary>
	private const float RotateForce = 100;
	/// <summary>
	/// Time.time of the last counted hit, used for the 0.5 second gap between counted hits.
	/// </summary>
	private float handToolHitTime;

	/// <summary>
	/// Drops by one per counted hit; the tree is cut down when it reaches 0.
	/// </summary>
	private byte handToolHitsLeft = 3;

	/// <summary>
	/// Set once in CutDownTree; after that, collisions are ignored and repeat calls return early.
	/// </summary>
	private bool bTreeCutdown;

	public System.Action<LumberTree, HawkNetworkBehaviour> onTreeChopped;

	private byte RPC_CLIENT_HANDTOOL_HIT;
	private byte RPC_CLIENT_ON_TREE_CUTDOWN;
	private byte RPC_CLIENT_ON_TREE_CHOPPED;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_HANDTOOL_HIT = networkObject.RegisterRPC(ClientHandToolHit);
		RPC_CLIENT_ON_TREE_CUTDOWN = networkObject.RegisterRPC(ClientOnTreeCutdown);
		RPC_CLIENT_ON_TREE_CHOPPED = networkObject.RegisterRPC(ClientOnTreeChopped);
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (bTreeCutdown || networkObject == null || networkObject.IsServer() == false || gameObject.activeInHierarchy == false)
		{
			return;
		}

		// A hit counts only from a rigidbody with a HandTool on it or a parent, and only if at
		// least 0.5 seconds have passed; several contacts inside that window count once.
		if (collision.rigidbody && collision.collider.gameObject.GetComponentElseParent<HandTool>() && Time.time - handToolHitTime >= 0.5f)
		{
			handToolHitTime = Time.time;

			// A hit is counted only when a particle prefab is set and the collision reports at
			// least one contact point.
			if (handToolHitParticlePrefab && collision.contactCount > 0)
			{
				handToolHitsLeft--;
				var contactPoint = collision.GetContact(0);
				HandToolHit(contactPoint.point);

				if (handToolHitsLeft == 0)
				{
					//This will be the last hit
					CutDownTree(contactPoint.point);
				}
			}
		}
	}

	private void HandToolHit(Vector3 point)
	{
		if (networkObject == null)
		{
			return;
		}

		if (handToolHitParticlePrefab)
		{
			// Plays on whichever peer runs this method; the server then sends the point to the
			// others, so each peer shows the particle once.
			ParticleManager.Instance.PopPlayPush(handToolHitParticlePrefab, point, Quaternion.identity, 1, SoundRoom.None);
		}

		if (networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_HANDTOOL_HIT, RPCRecievers.Others, point);
		}
	}

	private void CutDownTree(Vector3 lastPoint)
	{
		if (bTreeCutdown)
		{
			return;
		}

		bTreeCutdown = true;

		if (lumberTreeGameObject)
		{
			NetworkPrefab.SpawnNetworkPrefab(lumberTreeDynamicPrefab,
			(networkBehaviour) =>
			{
				if (networkBehaviour)
				{
					Rigidbody networkBehaviourRigidbody = networkBehaviour.GetComponent<Rigidbody>();
					if (networkBehaviourRigidbody)
					{
						networkBehaviourRigidbody.WakeUp();

						// Points from the spawned body toward the hit. The force pushes the other
						// way at a point 4 units up, so a hit on the east side tips the tree west.
						Vector3 direction = (lastPoint - networkBehaviourRigidbody.position).normalized;
						networkBehaviourRigidbody.AddForceAtPosition(-direction * RotateForce,
						networkBehaviourRigidbody.position + direction + Vector3.up * 4,
						ForceMode.Impulse);
					}

					// Carries the spawned object's network ID so that clients can wait for it
					// before they hide the static tree.
					networkObject.SendRPC(RPC_CLIENT_ON_TREE_CUTDOWN, true, RPCRecievers.Everyone, networkBehaviour.networkObject.GetNetworkID());
					networkObject.SendRPC(RPC_CLIENT_ON_TREE_CHOPPED, RPCRecievers.All);

					OnTreeCutdown();

					onTreeChopped?.Invoke(this, networkBehaviour);
				}
			},
			lumberTreeGameObject.transform.position,
			lumberTreeGameObject.transform.rotation);
		}
	}

	/// <summary>
	/// Runs on every peer once the tree has fallen.
	/// </summary>
	private void OnTreeCutdown()
	{
		if (lumberTreeGameObject)
		{
			lumberTreeGameObject.SetActive(false);
		}

		enabled = false;
	}

	private void ClientOnTreeChopped(HawkNetReader reader, HawkRPCInfo info)
	{
		FMODUnity.RuntimeManager.PlayOneShot(treeChoppedSound, transform.position);
	}

	private void ClientOnTreeCutdown(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server has already run OnTreeCutdown inside the spawn callback.
		if (networkObject.IsServer())
		{
			return;
		}

		uint networkid = reader.ReadUInt32();
		StartCoroutine(Cutdown());

		// Keeps the static tree visible on this client until the spawned tree exists here.
		IEnumerator Cutdown()
		{
			yield return NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkid);

			OnTreeCutdown();
		}

	}

	private void ClientHandToolHit(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		Vector3 point = reader.ReadVector3();
		// On a client, HandToolHit only plays the particle; its server check stops it from sending
		// the hit again.
		HandToolHit(point);
	}

}
