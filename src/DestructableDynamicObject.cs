/*
 * Swaps a dynamic object for its broken prefab when a collision's relative speed reaches
 * breakForce, or when it is exploded. Break runs only on the server and only once. It spawns the
 * broken version at this object's pose, copies this body's velocities onto every piece and may
 * spawn a random extra prefab. It then tells all clients to replace the object and destroys it
 * after 2 s. Clients wait for the spawned object's network id to resolve, then play the break
 * sound, move their child bodies and hide this object.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// This is attached to a dynamic object prefab.
/// When this object is hit with enough force its destructable version prefab is spawned in its place.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class DestructableDynamicObject : HawkNetworkSubBehaviour, IExplode
{
	private byte RPC_CLIENT_REPLACE;

	[SerializeField]
	private GameObject destructableVersionPrefab;

	[SerializeField]
	private GameObject[] randomObjectPrefabs;

	[Range(0f, 1f)]
	[SerializeField]
	private float spawnObjectPercentage;

	[SerializeField]
	private Transform spawnPointTransform;

	[SerializeField]
	private float breakForce = 10f;

	[SerializeField]
	[EventRef]
	private string brakeSound = "event:/Impacts/Impacts_VaseSmash";

	/// <summary>
	/// Set before spawning, so later collisions or explosions on the server cannot spawn a second
	/// broken version.
	/// </summary>
	private bool bReplaced;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
		if (worldDynamicObject)
		{
			// Hands the random-spawn chance and prefab list to the replacement when the world
			// object is replaced.
			worldDynamicObject.onReplacement += OnReplacement;
		}
	}

	private void OnReplacement(HawkNetworkObject replacementObject)
	{
		if (replacementObject.GetNetworkBehaviour())
		{
			DestructableDynamicObject replacement = replacementObject.GetNetworkBehaviour().GetComponent<DestructableDynamicObject>();
			if (replacement)
			{
				replacement.randomObjectPrefabs = randomObjectPrefabs;
				replacement.spawnObjectPercentage = spawnObjectPercentage;
			}
		}
	}

	private void SpawnRandomPrefab()
	{
		// Spawns with probability spawnObjectPercentage. At 0.25, a Random.value above 0.25 skips
		// the spawn, which happens about three rolls in four. At 0, or with a null or empty list,
		// nothing spawns.
		if (!(spawnObjectPercentage <= 0f) && !(Random.value > spawnObjectPercentage) && randomObjectPrefabs != null && randomObjectPrefabs.Length != 0)
		{
			GameObject randomPrefab = randomObjectPrefabs[Random.Range(0, randomObjectPrefabs.Length)];
			if (randomPrefab)
			{
				if (!spawnPointTransform)
				{
					// Falls back to this object's transform and keeps it as the spawn point for
					// later calls.
					spawnPointTransform = base.transform;
				}
				NetworkPrefab.SpawnNetworkPrefab(randomPrefab, null, spawnPointTransform.position, spawnPointTransform.rotation, null, true, false, false, true);
			}
		}
	}

	private void Break(System.Action<HawkNetworkBehaviour> onSpawnedInstance = null)
	{
		if (!bReplaced && networkObject != null && networkObject.IsServer() && base.gameObject.activeSelf)
		{
			bReplaced = true;
			NetworkPrefab.SpawnNetworkPrefab(destructableVersionPrefab, delegate(HawkNetworkBehaviour destructableVersion)
			{
				if (destructableVersion)
				{
					SpawnRandomPrefab();
					Rigidbody[] pieceRigidbodies = destructableVersion.GetComponentsInChildren<Rigidbody>();
					Rigidbody ownRigidbody = GetComponent<Rigidbody>();
					if (ownRigidbody)
					{
						for (int i = 0; i < pieceRigidbodies.Length; i++)
						{
							Rigidbody rigidbody = pieceRigidbodies[i];
							if (rigidbody)
							{
								rigidbody.velocity = ownRigidbody.velocity;
								rigidbody.angularVelocity = ownRigidbody.angularVelocity;
							}
						}
					}
					networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.All, destructableVersion.networkObject.GetNetworkID());
					networkObject.Destroy(2f);
				}
				onSpawnedInstance?.Invoke(destructableVersion);
			}, base.transform.position, base.transform.rotation, null, true, true, false, true);
		}
		else
		{
			// The callback still runs, with null, so callers such as Explode can tell that nothing
			// was spawned.
			onSpawnedInstance?.Invoke(null);
		}
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (collision.relativeVelocity.magnitude >= breakForce)
		{
			Break();
		}
	}

	public void Explode(ExplodeData data)
	{
		Break(delegate(HawkNetworkBehaviour networkBehaviour)
		{
			if (networkBehaviour)
			{
				// Passes the same explosion to every IExplode under the broken version, so its
				// pieces react to the blast that broke the whole object.
				IExplode[] explodables = networkBehaviour.GetComponentsInChildren<IExplode>();
				foreach (IExplode explode in explodables)
				{
					explode.Explode(data);
				}
			}
		});
	}

	private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
	{
		uint networkID = reader.ReadUInt32();
		Vector3 position = base.transform.position;
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, delegate(HawkNetworkBehaviour spawnedVersion)
		{
			if (!string.IsNullOrEmpty(brakeSound))
			{
				RuntimeManager.PlayOneShot(brakeSound, base.transform.position);
			}
			Rigidbody[] rigidbodies = GetComponentsInChildren<Rigidbody>();
			for (int i = 0; i < rigidbodies.Length; i++)
			{
				// Each child body is placed at this object's recorded position plus its world
				// position, re-expressed as a vector in the spawned version's local axes.
				Vector3 localOffset = spawnedVersion.transform.InverseTransformVector(rigidbodies[i].position);
				rigidbodies[i].position = position + localOffset;
			}
			// The object is only deactivated here; removing it is left to the server's delayed
			// Destroy in Break.
			base.gameObject.SetActive(value: false);
		}));
	}
}
