/*
 * Runs a networked construction piece that is first filled with resources and then hammered until
 * it is complete. The server decides all state changes and broadcasts each one by RPC. A resource
 * bag entering the trigger, when isResourcesAllowed agrees, sets the resources flag. Hammer
 * collisions at least half a second apart raise the hit count. Clients apply the same changes
 * through the shared OnHitChanged and SetHasResources_Internal methods. The hit count drives a
 * shader fraction, the completion objects and the events, while the resources flag swaps a
 * material, hardens the colliders and grows a collider scale object.
 */
using System.Collections;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class ConstructionPiece : HawkNetworking.HawkNetworkBehaviour
{
	public System.Action<ConstructionPiece> onHitChanged;
	public System.Action<ConstructionPiece> onComplete;
	/// <summary>
	/// Consulted in OnTriggerEnter with this piece and the network behaviour that owns the entering
	/// bag; resources are placed only when it returns true.
	/// </summary>
	public HawkFuncBool<ConstructionPiece, HawkNetworkBehaviour> isResourcesAllowed = new HawkFuncBool<ConstructionPiece, HawkNetworkBehaviour>();


	/// <summary>
	/// Ids assigned in RegisterRPCs and used by the Server methods when sending.
	/// </summary>
	private byte RPC_CLIENT_SET_HIT;
	private byte RPC_CLIENT_ON_HAMMER_HIT;
	private byte RPC_CLIENT_SET_HAS_RESOURCES;


	[SerializeField]
	private Renderer[] renderers;
	[SerializeField]
	private GameObject[] showOnComplete;
	[SerializeField]
	private BaseParticle hammerHitParticlePrefab;
	[SerializeField]
	private Material hasResourcesMaterial;
	[SerializeField]
	private Material noResourcesMaterial;
	[SerializeField]
	private GameObject colliderScaleGameObject;
	[SerializeField]
	private byte hitsRequiredForComplete = 3;
	[SerializeField]
	[EventRef]
	private string resourcesPlacedSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_ResourcesPlaced_Bricks";
	[SerializeField]
	[EventRef]
	private string builtSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_WallBuilt_Bricks";

	/// <summary>
	/// Progress toward hitsRequiredForComplete; with 3 required, hits 0 to 3 give shader values 0,
	/// 0.33, 0.67 and 1.
	/// </summary>
	private byte currentHit = 0;
	private bool bHasResources = false;
	private MaterialPropertyBlock propertyBlock;
	/// <summary>
	/// Time.time of the last accepted hammer hit, used to throttle hits.
	/// </summary>
	private float hammerHitTime = 0f;
	/// <summary>
	/// Filled lazily on the first resources change, including inactive child colliders.
	/// </summary>
	private Collider[] colliders;
	private Coroutine scaleColliderCoroutine;


	protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_HIT = networkObject.RegisterRPC(ClientSetHit);
		RPC_CLIENT_ON_HAMMER_HIT = networkObject.RegisterRPC(ClientOnHammerHit);
		RPC_CLIENT_SET_HAS_RESOURCES = networkObject.RegisterRPC(ClientSetHasResources);
	}

	protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		// OnHitChanged writes into this block, so it is created before the call that applies the
		// initial hit count to the renderers and completion objects.
		propertyBlock = new MaterialPropertyBlock();

		OnHitChanged(currentHit);
	}

	/// <summary>
	/// Has effect only on the server, and each setter does nothing if its value is already at the
	/// reset state.
	/// </summary>
	public void ServerReset()
	{
		ServerSetHit(0);
		ServerSetHasResources(false);
	}

	private static int Shader_ConstructedValueID = Shader.PropertyToID("_ConstructedValue");
	private void ServerSetHit(byte hit)
	{
		// Returning on an unchanged value avoids resending the RPC and re-firing the events and
		// sound.
		if (currentHit == hit)
		{
			return;
		}

		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		// Clients apply this in ClientSetHit, which returns early on the server, so the server
		// applies the change itself on the next line.
		networkObject.SendRPC(RPC_CLIENT_SET_HIT, true, HawkNetworking.RPCRecievers.EVERYONE, hit);

		OnHitChanged(hit);
	}

	private void OnHitChanged(byte hit)
	{
		currentHit = hit;

		float value = (float)currentHit / (float)hitsRequiredForComplete;

		propertyBlock.SetFloat(Shader_ConstructedValueID, value);

		for (int index = 0; index < renderers.Length; index++)
		{
			if (renderers[index])
			{
				renderers[index].SetPropertyBlock(propertyBlock);
			}
		}

		// A non-complete value hides the completion objects again, for example after ServerReset.
		if (value >= 1f)
		{
			SetIsComplete(true);
		}
		else
		{
			SetIsComplete(false);
		}

		onHitChanged?.Invoke(this);

		// Fires on every call that leaves the piece complete, including the one from NetworkStart.
		if (IsComplete())
		{
			onComplete?.Invoke(this);
		}
	}

	private void ServerOnHammerHit(Vector3 point)
	{
		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		// HandleCollisionEnter stops before the required count is reached, so the increment stays
		// within the byte range.
		ServerSetHit((byte)(currentHit + 1));
		OnHammerHit(point);

		// Sent only to others because the server already played the effect just above.
		networkObject.SendRPC(RPC_CLIENT_ON_HAMMER_HIT, HawkNetworking.RPCRecievers.OTHERS, point);
	}

	private void OnHammerHit(Vector3 point)
	{
		if (hammerHitParticlePrefab && UnitySingleton<ParticleManager>.InstanceExists)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(hammerHitParticlePrefab, point, Quaternion.identity);
		}
	}

	public void HandleCollisionEnter(Collision collision)
	{
		if (networkObject == null || networkObject.IsServer() == false || gameObject.activeInHierarchy == false)
		{
			return;
		}

		// Once complete, further hammer hits are ignored.
		if (currentHit >= hitsRequiredForComplete)
		{
			return;
		}

		// Hits are counted only when a particle prefab is assigned.
		if (hammerHitParticlePrefab)
		{
			var handTool = collision.collider.gameObject.GetComponentElseParent<HandTool>();

			if (handTool && (handTool.IsToolType(HandTool.HandToolType.Hammer)))
			{
				// With hits at 1.0 s and 1.3 s, the second is ignored; hammerHitTime moves only
				// when a hit is accepted.
				if (Time.time - hammerHitTime >= 0.5f)
				{
					hammerHitTime = Time.time;

					if (collision.contactCount > 0)
					{
						var contact = collision.GetContact(0);

						ServerOnHammerHit(contact.point);
					}
				}
			}
		}
	}

	private void OnCollisionEnter(Collision collision)
	{
		HandleCollisionEnter(collision);
	}

	private void OnTriggerEnter(Collider other)
	{
		// While resources are present the colliders are solid, and a second bag is ignored.
		if (bHasResources)
		{
			return;
		}

		var networkBehaviour = other.GetComponentElseParent<HawkNetworking.HawkNetworkBehaviour>();

		if (networkBehaviour)
		{
			var resourceBag = networkBehaviour.GetComponent<ConstructionResourceBag>();

			if (resourceBag)
			{
				if (isResourcesAllowed.Invoke(this, networkBehaviour))
				{
					resourceBag.ServerNextResourceMesh();

					ServerSetHasResources(true);
				}
			}
		}
	}

	private void ClientSetHit(HawkNetworking.HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied this change locally before sending.
		if (networkObject.IsServer())
		{
			return;
		}

		byte nextHit = reader.ReadByte();

		OnHitChanged(nextHit);
	}

	private void ClientOnHammerHit(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		var point = reader.ReadVector3();

		OnHammerHit(point);
	}

	private void ClientSetHasResources(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			return;
		}

		bool state = reader.ReadBoolean();

		SetHasResources_Internal(state);
	}

	private void ServerSetHasResources(bool bHasResources)
	{
		if (this.bHasResources == bHasResources)
		{
			return;
		}

		if (networkObject == null || networkObject.IsServer() == false)
		{
			return;
		}

		networkObject.SendRPC(RPC_CLIENT_SET_HAS_RESOURCES, true, HawkNetworking.RPCRecievers.EVERYONE, bHasResources);

		SetHasResources_Internal(bHasResources);
	}

	private void SetHasResources_Internal(bool bHasResources)
	{
		this.bHasResources = bHasResources;

		var materialToSet = bHasResources ? hasResourcesMaterial : noResourcesMaterial;
		// The placed sound plays only when resources are added, on the server and on each client.
		if(bHasResources == true && string.IsNullOrEmpty(resourcesPlacedSound) == false)
        {
			RuntimeManager.PlayOneShot(resourcesPlacedSound, transform.position);
		}
		

		if (materialToSet && renderers != null)
		{
			for (int index = 0; index < renderers.Length; index++)
			{
				if (renderers[index])
				{
					var materials = renderers[index].sharedMaterials;

					// Only slot 1 is swapped, so renderers with a single material keep it; the
					// edited array is written back so the renderer uses it.
					if (materials.Length > 1)
					{
						materials[1] = materialToSet;

						renderers[index].sharedMaterials = materials;
					}
				}
			}
		}

		if (colliders == null)
		{
			colliders = GetComponentsInChildren<Collider>(true);
		}

		for (int index = 0; index < colliders.Length; index++)
		{
			// Without resources the colliders are triggers so bags can pass in; with resources
			// they are solid so hammer collisions register.
			colliders[index].isTrigger = !bHasResources;
		}

		// Stops any growth already running so two coroutines never scale the same object.
		if (scaleColliderCoroutine != null)
		{
			StopCoroutine(scaleColliderCoroutine);
			scaleColliderCoroutine = null;
		}

		if (bHasResources)
		{
			// A coroutine cannot start on an inactive object, so in that case the scale stays as
			// it was.
			if (scaleColliderCoroutine == null && gameObject.activeInHierarchy)
			{
				scaleColliderCoroutine = StartCoroutine(ScaleColliderCoroutine());
			}
		}

		else if (colliderScaleGameObject)
		{
			colliderScaleGameObject.transform.localScale = Vector3.one;
		}
	}

	/// <summary>
	/// Grows the Y scale of colliderScaleGameObject from 0 to 1 over kDuration in fixed steps;
	/// SyncTransforms pushes the flattened scale to physics at once. For example, 0.5 s of fixed
	/// time gives a Y scale of 0.5. The loop ends on the first step past a fraction of 1, where
	/// Lerp clamps to full scale.
	/// </summary>
	private IEnumerator ScaleColliderCoroutine()
	{
		const float kDuration = 1.0f;
		const float kStartScale = 0f;
		const float kEndScale = 1f;

		float elapsedTime = 0f;
		float startTime = Time.fixedTime;

		Vector3 startVector = new Vector3(1f, kStartScale, 1f);
		Vector3 endVector = new Vector3(1f, kEndScale, 1f);

		if (colliderScaleGameObject)
		{
			colliderScaleGameObject.transform.localScale = startVector;
		}

		Physics.SyncTransforms();

		WaitForFixedUpdate wait = new WaitForFixedUpdate();

		while (elapsedTime <= 1f)
		{
			yield return wait;

			elapsedTime = (Time.fixedTime - startTime) / kDuration;

			if (colliderScaleGameObject)
			{
				colliderScaleGameObject.transform.localScale = Vector3.Lerp(startVector, endVector, elapsedTime);
			}
		}

		scaleColliderCoroutine = null;
	}

	private void SetIsComplete(bool bIsComplete)
	{
		// The built sound plays on every call with true, not only on the first completion.
		for (int index = 0; index < showOnComplete.Length; index++)
		{
			if (showOnComplete[index])
			{
				showOnComplete[index].SetActive(bIsComplete);
			}
		}

		if(bIsComplete == true && string.IsNullOrEmpty(builtSound) == false)
        {
			RuntimeManager.PlayOneShot(builtSound, transform.position);
		}
		
	}

	public bool IsComplete()
	{
		return currentHit >= hitsRequiredForComplete;
	}
}
