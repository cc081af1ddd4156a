/*
 * Turns a static prop into a moving dynamic prefab when it is hit hard or exploded, and runs the
 * break only on the server. A collision breaks it when the relative speed times the other body's
 * mass reaches 50. Before that test, any vehicle involved is told to apply its previous velocity.
 * The spawned copy takes the given velocity and is handed to VanishAndDestroy with 10 s. Clients
 * are told by RPC to play the break particles and hide the prop.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(StaticObject))]
public class DestructibleStaticProp : HawkNetworkSubBehaviour, IExplode, IFenceBatchable, IVehicleDamageOverride, IDestructable
{
	private const float BreakForce = 50f;

	private const float DynamicPropDestroyTime = 10f;

	private byte RPC_CLIENT_PROP_BREAK;

	[SerializeField]
	private GameObject dynamicVersionPrefab;

	[SerializeField]
	private FenceBatcher fenceBatcher;

	[SerializeField]
	private BaseParticleInstance[] breakParticlesOneShots;

	[SerializeField]
	private bool bIsFenceBatchable = true;

	/// <summary>
	/// When true, a break keeps the network object and sends the client RPC to OthersBuffered
	/// rather than Others.
	/// </summary>
	private bool bDontDestroy;

	public HawkAction<DestructibleStaticProp> onDisable = new HawkAction<DestructibleStaticProp>();

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PROP_BREAK = networkObject.RegisterRPC(ClientPropBreak);
	}

	public void SetDontDestroy(bool bDontDestroy)
	{
		this.bDontDestroy = bDontDestroy;
	}

	private void Break(Vector3 velocity, System.Action<HawkNetworkBehaviour> onSpawnedInstance)
	{
		if (networkObject == null || !networkObject.IsServer() || !base.gameObject.activeSelf)
		{
			onSpawnedInstance?.Invoke(null);
		}
		else if (dynamicVersionPrefab)
		{
			NetworkPrefab.SpawnNetworkPrefab(dynamicVersionPrefab, delegate(HawkNetworkBehaviour dynamicVersion)
			{
				if (dynamicVersion != null)
				{
					Rigidbody dynamicRigidbody = dynamicVersion.GetComponent<Rigidbody>();
					if (dynamicRigidbody)
					{
						dynamicRigidbody.velocity = velocity * 1f;
					}
					OnBrake();
					// The server hides its own prop here, because the RPC goes only to the other
					// peers.
					base.gameObject.SetActive(value: false);
					VanishComponent.VanishAndDestroy(dynamicVersion.gameObject, DynamicPropDestroyTime);
					if (bDontDestroy)
					{
						networkObject.SendRPC(RPC_CLIENT_PROP_BREAK, true, RPCRecievers.OthersBuffered, dynamicVersion.networkObject.GetNetworkID());
					}
					else
					{
						networkObject.SendRPC(RPC_CLIENT_PROP_BREAK, RPCRecievers.Others, dynamicVersion.networkObject.GetNetworkID());
						// Without bDontDestroy, the prop's network object is destroyed 2 s after
						// the dynamic copy spawns.
						networkObject.Destroy(2f);
					}
				}
				onSpawnedInstance?.Invoke(dynamicVersion);
			}, base.transform.position, base.transform.rotation, null, true, true, false, true);
		}
		else
		{
			onSpawnedInstance?.Invoke(null);
		}
	}

	public void Explode(ExplodeData data)
	{
		// The push is the offset from the blast centre times the force, so it grows with distance.
		// At 2 units away and force 5, the speed is 10.
		Break((base.transform.position - data.position) * data.force, delegate(HawkNetworkBehaviour dynamicObject)
		{
			if (dynamicObject)
			{
				IExplode explode = dynamicObject.gameObject.GetComponent<IExplode>();
				explode?.Explode(data);
			}
		});
	}

	private void OnCollisionEnter(Collision collision)
	{
		if (networkObject == null || !networkObject.IsServer() || !collision.rigidbody)
		{
			return;
		}
		// A 1000-mass body at relative speed 0.1 gives 100 and breaks the prop. A 10-mass body at
		// speed 2 gives 20 and does not.
		float impactMomentum = collision.relativeVelocity.magnitude * collision.rigidbody.mass;
		PlayerVehicleMovement vehicleMovement = collision.gameObject.GetComponentInChildren<PlayerVehicleMovement>();
		if (vehicleMovement)
		{
			vehicleMovement.ApplyPreviousVelocity();
		}
		if (impactMomentum >= BreakForce)
		{
			Break(collision.rigidbody.velocity, null);
		}
	}

	private void OnBrake()
	{
		if (breakParticlesOneShots != null)
		{
			for (int i = 0; i < breakParticlesOneShots.Length; i++)
			{
				breakParticlesOneShots[i].PopPlayPush(SoundRoom.None);
			}
		}
	}

	private void ClientPropBreak(HawkNetReader reader, HawkRPCInfo info)
	{
		uint networkId = reader.ReadUInt32();
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkId, delegate
		{
			OnBrake();
			base.gameObject.SetActive(value: false);
		}));
	}

	public FenceBatcher GetFenceBatcher()
	{
		return fenceBatcher;
	}

	public void SetFenceBatcher(FenceBatcher fenceBatcher)
	{
		this.fenceBatcher = fenceBatcher;
	}

	public GameObject GetGameObject()
	{
		return gameObject;
	}

	public bool IsFenceBatchable()
	{
		return bIsFenceBatchable;
	}

	public short GetVehicleDamageOverride()
	{
		return 0;
	}
}
