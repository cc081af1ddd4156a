/*
 * Runs a snowman that the server destroys when it is struck hard enough by a rigidbody, or that is
 * destroyed when particles from an object carrying IWaterDamage touch it. Destruction needs a
 * player to credit, found by checking a vehicle's driver, then a dynamic object's last grabber,
 * then a GrabStat's first grabber. The server then spawns a networked head prefab at the head
 * transform. In the spawn callback it hides the snowman, schedules its network destruction and
 * broadcasts the destroyer's and the head's network IDs. Receivers raise the local destroyer's
 * snowman stat, and non-server peers wait for the head object before hiding their copy.
 */
using HawkNetworking;
using UnityEngine;

public class Snowman : StaticObject, IVehicleDamageOverride
{
	/// <summary>
	/// Compared with relative speed times the hitting body's mass; a 0.5 kg body at 2 m/s gives
	/// exactly 1 and qualifies, and at 1.9 m/s it does not.
	/// </summary>
	private const float DestroyImpact = 1f;

	private byte RPC_CLIENT_ON_SNOW_MAN_DESTROYED;

	[SerializeField]
	private GameObject snowManHeadPrefab;

	[SerializeField]
	private Transform snowManHead;

	[SerializeField]
	private BaseParticle snowManParticle;

	/// <summary>
	/// Set only inside the spawn callback once the head instance exists, and checked first in
	/// DestroySnowman_Internal so later hits are ignored.
	/// </summary>
	private bool bDestroyed;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_ON_SNOW_MAN_DESTROYED = networkObject.RegisterRPC(ClientOnSnowManDestoryed);
	}

	private void OnCollisionEnter(Collision collision)
	{
		// Only the server decides a collision destruction, and a deactivated (already hidden)
		// snowman ignores further hits.
		if (!(networkObject == null) && networkObject.IsServer() && !(!base.gameObject.activeInHierarchy) && collision.rigidbody && collision.relativeVelocity.magnitude * collision.rigidbody.mass >= DestroyImpact)
		{
			PlayerVehicleMovement vehicleMovement = UnityExtensions.GetComponentElseParent<PlayerVehicleMovement>(collision.gameObject);
			if (vehicleMovement)
			{
				// Done before destruction, so a driven vehicle that strikes the snowman gets its
				// stored previous velocity applied.
				vehicleMovement.ApplyPreviousVelocity();
			}
			DestroySnowman(collision);
		}
	}

	private void OnParticleCollision(GameObject other)
	{
		// Any particle from an object or parent with IWaterDamage counts, with no speed threshold.
		if (UnityExtensions.GetComponentElseParent<IWaterDamage>(other) != null)
		{
			DestroySnowman_Internal(other);
		}
	}

	private void DestroySnowman(Collision collision)
	{
		DestroySnowman_Internal(collision.gameObject);
	}

	private void DestroySnowman_Internal(GameObject collisionGameObject)
	{
		if (bDestroyed)
		{
			return;
		}
		// Looks for someone to credit in a fixed order, and each step runs only if the earlier
		// ones found nobody.
		PlayerController destroyer = null;
		PlayerVehicle playerVehicle = UnityExtensions.GetComponentElseParent<PlayerVehicle>(collisionGameObject);
		if (playerVehicle)
		{
			destroyer = playerVehicle.GetDriverPlayerController();
		}
		if (!destroyer)
		{
			DynamicObject dynamicObject = UnityExtensions.GetComponentElseParent<DynamicObject>(collisionGameObject);
			if (dynamicObject)
			{
				destroyer = dynamicObject.GetLastGrabber();
			}
		}
		if (!destroyer)
		{
			GrabStat grabStat = UnityExtensions.GetComponentElseParent<GrabStat>(collisionGameObject);
			if (grabStat)
			{
				PlayerCharacter firstGrabber = grabStat.GetFirstGrabber();
				if (firstGrabber)
				{
					destroyer = firstGrabber.GetPlayerController();
				}
			}
		}
		// With no creditable player, nothing happens and bDestroyed stays false, so a later hit
		// can still destroy it.
		if (destroyer && snowManHeadPrefab && snowManHead)
		{
			NetworkPrefab.SpawnNetworkPrefab(snowManHeadPrefab, delegate(HawkNetworkBehaviour snowManHeadInstance)
			{
				if (snowManHeadInstance)
				{
					bDestroyed = true;
					// Network destruction is delayed by 1 second.
					networkObject.Destroy(1f);
					if (snowManParticle)
					{
						snowManParticle.PlayAndDestroy();
					}
					base.gameObject.SetActive(value: false);
					// The payload order is destroyer ID, then head ID, and
					// ClientOnSnowManDestoryed reads the values in that order.
					networkObject.SendRPC(RPC_CLIENT_ON_SNOW_MAN_DESTROYED, RPCRecievers.Everyone, destroyer.networkObject.GetNetworkID(), snowManHeadInstance.networkObject.GetNetworkID());
				}
			}, snowManHead.position, snowManHead.rotation);
		}
	}

	private void ClientOnSnowManDestoryed(HawkNetReader reader, HawkRPCInfo info)
	{
		// The first uint is the destroyer's controller ID; only that player's own machine updates
		// the stat.
		PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		if (playerController && playerController.IsLocal())
		{
			PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker)
			{
				ushort snowmenDestroyed = playerControllerUnlocker.GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed);
				// The int sum is cast back to ushort, so a count of 65535 wraps to 0.
				snowmenDestroyed = (ushort)(snowmenDestroyed + 1);
				playerControllerUnlocker.SetWobblyStat(WobblyPlayerStat.SnowmanDestroyed, snowmenDestroyed);
			}
		}
		// The server already hid itself in the spawn callback, so only other peers read the head
		// ID.
		if (!networkObject.IsServer())
		{
			uint networkObjectID = reader.ReadUInt32();
			// Hiding waits until the head object exists locally, so the snowman and head do not
			// vanish or appear out of step.
			StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkObjectID, delegate
			{
				snowManParticle.PlayAndDestroy();
				base.gameObject.SetActive(value: false);
			}));
		}
	}

	public short GetVehicleDamageOverride()
	{
		// Vehicles take zero damage from hitting the snowman.
		return 0;
	}

}
