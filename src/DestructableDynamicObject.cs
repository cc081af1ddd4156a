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

	private bool bReplaced;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		WorldDynamicObject component = GetComponent<WorldDynamicObject>();
		if ((bool)component)
		{
			component.onReplacement += OnReplacement;
		}
	}

	/// <summary>
	/// Carries the spawn settings over to a replacement object so they are not reset to prefab
	/// defaults.
	/// </summary>
	private void OnReplacement(HawkNetworkObject replacementObject)
	{
		if ((bool)replacementObject.GetNetworkBehaviour())
		{
			DestructableDynamicObject component = replacementObject.GetNetworkBehaviour().GetComponent<DestructableDynamicObject>();
			if ((bool)component)
			{
				component.randomObjectPrefabs = randomObjectPrefabs;
				component.spawnObjectPercentage = spawnObjectPercentage;
			}
		}
	}

	private void SpawnRandomPrefab()
	{
		// Spawns with probability spawnObjectPercentage, e.g. 0.25 gives about one break in four.
		if (!(spawnObjectPercentage <= 0f) && !(Random.value > spawnObjectPercentage) && randomObjectPrefabs != null && randomObjectPrefabs.Length != 0)
		{
			GameObject gameObject = randomObjectPrefabs[Random.Range(0, randomObjectPrefabs.Length)];
			if ((bool)gameObject)
			{
				if (!spawnPointTransform)
				{
					spawnPointTransform = base.transform;
				}
				// With no spawn point set, the object's own transform is used and kept from then
				// on.
				NetworkPrefab.SpawnNetworkPrefab(gameObject, null, spawnPointTransform.position, spawnPointTransform.rotation, null, true, false, false, true);
			}
		}
	}

	private void Break(System.Action<HawkNetworkBehaviour> onSpawnedInstance = null)
	{
		// Only the server breaks, and only once; other callers still get the callback with null.
		if (!bReplaced && networkObject != null && networkObject.IsServer() && base.gameObject.activeSelf)
		{
			bReplaced = true;
			NetworkPrefab.SpawnNetworkPrefab(destructableVersionPrefab, delegate(HawkNetworkBehaviour networkBehaviours)
			{
				if ((bool)networkBehaviours)
				{
					SpawnRandomPrefab();
					Rigidbody[] componentsInChildren = networkBehaviours.GetComponentsInChildren<Rigidbody>();
					Rigidbody component = GetComponent<Rigidbody>();
					if ((bool)component)
					{
						for (int i = 0; i < componentsInChildren.Length; i++)
						{
							Rigidbody rigidbody = componentsInChildren[i];
							if ((bool)rigidbody)
							{
								// Pieces inherit the whole object's motion so the break looks
								// continuous.
								rigidbody.velocity = component.velocity;
								rigidbody.angularVelocity = component.angularVelocity;
							}
						}
					}
					// Sends the new ID so clients can wait for the pieces to arrive before hiding
					// the original.
					networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.All, networkBehaviours.networkObject.GetNetworkID());
					// The two-second delay gives clients time to handle the replace RPC before the
					// object goes.
					networkObject.Destroy(2f);
				}
				onSpawnedInstance?.Invoke(networkBehaviours);
			}, base.transform.position, base.transform.rotation, null, true, true, false, true);
		}
		else
		{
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
		// Explosion is forwarded to every piece so the fragments are blown apart too.
		Break(delegate(HawkNetworkBehaviour networkBehaviour)
		{
			if ((bool)networkBehaviour)
			{
				IExplode[] componentsInChildren = networkBehaviour.GetComponentsInChildren<IExplode>();
				foreach (IExplode explode in componentsInChildren)
				{
					explode.Explode(data);
				}
			}
		});
	}

	private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
	{
		uint networkID = reader.ReadUInt32();
		// Position is captured now, before the object can move while waiting for the pieces.
		Vector3 position = base.transform.position;
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, delegate(HawkNetworkBehaviour x)
		{
			if (!string.IsNullOrEmpty(brakeSound))
			{
				RuntimeManager.PlayOneShot(brakeSound, base.transform.position);
			}
			Rigidbody[] componentsInChildren = GetComponentsInChildren<Rigidbody>();
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				// Rigidbodies here are re-placed relative to the captured position, using the
				// spawned object's local space.
				Vector3 vector = x.transform.InverseTransformVector(componentsInChildren[i].position);
				componentsInChildren[i].position = position + vector;
			}
			base.gameObject.SetActive(value: false);
		}));
	}
}
