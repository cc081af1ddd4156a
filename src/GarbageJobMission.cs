/*
 * Runs a garbage collection job. The server spawns bags at random child points of a spawn parent,
 * keeps them in a synced list, and listens to every GarbageTruck reported by the VehicleManager,
 * both those present at Awake and those spawned later. A bag disposed into a truck earns money and
 * leaves the list. A bag destroyed in any other way counts as dumped. When the list empties the
 * job completes only if nothing was dumped. Clients show arrows, minimap icons and a
 * collected/initial objective, driven by the synced list and a per-disposal RPC.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Travels as a single network ID. Deserialize resolves that ID to a GarbageBag on the receiver.
/// </summary>
internal struct GarbageBagObject : IHawkMessage
{
	public GarbageBag garbageBag;

	public void Deserialize(HawkNetReader reader)
	{
		uint networkID = reader.ReadUInt32();
		// If the ID does not resolve to a behaviour, garbageBag keeps its default null, and the
		// receiver later drops such entries.
		if (HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID))
		{
			garbageBag = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(networkID).GetComponent<GarbageBag>();
		}
	}

	public void Serialize(HawkNetWriter writer)
	{
		if (garbageBag)
		{
			// Writes the bag's network ID only when the bag still exists.
			writer.Write(garbageBag.GetNetworkObject().GetNetworkID());
		}
	}
}
internal class GarbageJobInformation : IHawkMessage
{
	public HawkMessageList<GarbageBagObject> garbageBagObjects = new HawkMessageList<GarbageBagObject>();

	/// <summary>
	/// Number of bags in the list right after spawning. It is used as the objective's denominator.
	/// </summary>
	public int initialCount;

	public void Deserialize(HawkNetReader reader)
	{
		// Reads in the same order Serialize writes: the count as a 16-bit value, then the list.
		initialCount = reader.ReadInt16();
		garbageBagObjects.Deserialize(reader);
	}

	public void Serialize(HawkNetWriter writer)
	{
		writer.Write((short)initialCount);
		garbageBagObjects.Serialize(writer);
	}
}
public class GarbageJobMission : JobMission
{
	private byte RPC_CLIENT_GARBAGE_DISPOSED;

	[Header("Garbage Job")]
	[SerializeField]
	private GarbageBag[] garbagePrefabs;

	[SerializeField]
	private Transform garbageSpawnParent;

	[Header("Garbage Bags")]
	[Range(1f, 20f)]
	[SerializeField]
	private uint amountOfGarbageBags;

	[SerializeField]
	private UnityEngine.Sprite garbageBagMinimapSprite;

	[SerializeField]
	private int moneyPerBagDisposed = 5;

	/// <summary>
	/// Grows by moneyPerBagDisposed for each job bag disposed. For example, four bags at 5 pay 20
	/// when a player finishes.
	/// </summary>
	private int moneyEarnt;

	/// <summary>
	/// Bags destroyed without going through a truck. Any value above zero makes the last removal
	/// fail the job.
	/// </summary>
	private int bagsDumped;

	/// <summary>
	/// Trucks this mission subscribed to, kept so that OnDestroy can unsubscribe from each.
	/// </summary>
	private List<GarbageTruck> garbageTrucks = new List<GarbageTruck>();

	private GarbageJobInformation jobInformation = new GarbageJobInformation();

	protected override void Awake()
	{
		base.Awake();
		// Picks up trucks that already exist. OnEnable catches later ones, and the Contains check
		// in OnVehicleSpawned stops a truck seen by both paths from being subscribed twice.
		UnitySingleton<VehicleManager>.Instance.IterateVehicles(delegate(PlayerVehicle x)
		{
			OnVehicleSpawned(x);
		});
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		if (UnitySingleton<VehicleManager>.Instance)
		{
			UnitySingleton<VehicleManager>.Instance.onVehicleSpawned += OnVehicleSpawned;
			UnitySingleton<VehicleManager>.Instance.onVehicleDespawned += OnVehicleDespawned;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		if (UnitySingleton<VehicleManager>.InstanceExists)
		{
			UnitySingleton<VehicleManager>.Instance.onVehicleSpawned -= OnVehicleSpawned;
			UnitySingleton<VehicleManager>.Instance.onVehicleDespawned -= OnVehicleDespawned;
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_GARBAGE_DISPOSED = networkObject.RegisterRPC(ClientGarbageDisposed);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (garbageTrucks == null)
		{
			return;
		}
		foreach (GarbageTruck garbageTruck in garbageTrucks)
		{
			if (garbageTruck)
			{
				garbageTruck.onGarbageDisposed -= OnServerGarbageDisposed;
			}
		}
	}

	public override void StartJob(JobDispensorBehaviour jobDispensor, List<PlayerController> controllers)
	{
		// Clients do nothing here. The server spawns the bags before running the base start.
		if (networkObject.IsServer())
		{
			SpawnGarbageBags();
			base.StartJob(jobDispensor, controllers);
		}
	}

	private void SpawnGarbageBags()
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		if (garbagePrefabs.Length == 0 || garbageSpawnParent.childCount == 0)
		{
			// Random.Range on an empty array or child list would fail in the loop below.
			ServerJobFailed("Job Error");
			return;
		}
		for (int i = 0; i < amountOfGarbageBags; i++)
		{
			// The prefab and the spawn point are picked independently on each iteration, so two
			// bags can land on the same point.
			int prefabIndex = UnityEngine.Random.Range(0, garbagePrefabs.Length);
			GarbageBag garbageBag = garbagePrefabs[prefabIndex];
			if (!garbageBag)
			{
				continue;
			}
			int spawnPointIndex = UnityEngine.Random.Range(0, garbageSpawnParent.childCount);
			Transform child = garbageSpawnParent.GetChild(spawnPointIndex);
			if (child)
			{
				NetworkPrefab.SpawnNetworkPrefab(garbageBag.gameObject, delegate(HawkNetworkBehaviour garbageBagNetworkIObject)
				{
					if (garbageBagNetworkIObject != null)
					{
						GarbageBag spawnedBag = garbageBagNetworkIObject.GetComponent<GarbageBag>();
						if (spawnedBag)
						{
							// Any destruction of the bag now counts as dumping, unless disposal or
							// job teardown removes this callback first.
							spawnedBag.GetNetworkObject().onDestroy.AddCallback(OnServerGarbageBagDumped);
							GarbageBagObject garbageBagObject = default(GarbageBagObject);
							garbageBagObject.garbageBag = spawnedBag;
							jobInformation.garbageBagObjects.Add(garbageBagObject);
						}
					}
				}, child.position, child.rotation);
			}
		}
		// Counts only bags that were added to the list, so skipped prefabs lower the total.
		jobInformation.initialCount = jobInformation.garbageBagObjects.Count;
	}

	protected override void DestoryJob()
	{
		if (networkObject.IsServer())
		{
			// Bags are removed before the base teardown runs.
			DestroyAllGarbageBags();
			base.DestoryJob();
		}
	}

	protected override void ServerJobFinished(PlayerController playerController)
	{
		base.ServerJobFinished(playerController);
		Transform playerTransform = playerController.GetPlayerTransform();
		if (playerTransform)
		{
			// The reward is spawned 5 units above the player, facing the player's rotation.
			UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, moneyEarnt, playerTransform.position + Vector3.up * 5f, playerTransform.rotation);
		}
	}

	private void DestroyAllGarbageBags()
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		foreach (GarbageBagObject garbageBagObject in jobInformation.garbageBagObjects)
		{
			if (garbageBagObject.garbageBag)
			{
				// The callback is removed before destroying, so bags cleaned up at job end are not
				// counted as dumped.
				garbageBagObject.garbageBag.GetNetworkObject().onDestroy.RemoveCallback(OnServerGarbageBagDumped);
				garbageBagObject.garbageBag.GetNetworkObject().Destroy();
			}
		}
		jobInformation.garbageBagObjects.Clear();
	}

	private void OnVehicleSpawned(PlayerVehicle playerVehicle)
	{
		GarbageTruck garbageTruck = playerVehicle as GarbageTruck;
		// Only GarbageTruck vehicles are tracked.
		if (garbageTruck && !garbageTrucks.Contains(garbageTruck))
		{
			garbageTruck.onGarbageDisposed += OnServerGarbageDisposed;
			garbageTrucks.Add(garbageTruck);
		}
	}

	private void OnVehicleDespawned(PlayerVehicle playerVehicle)
	{
		GarbageTruck garbageTruck = playerVehicle as GarbageTruck;
		if (garbageTruck)
		{
			garbageTruck.onGarbageDisposed -= OnServerGarbageDisposed;
			garbageTrucks.Remove(garbageTruck);
		}
	}

	/// <summary>
	/// Fires for any bag disposed in any subscribed truck.
	/// </summary>
	private void OnServerGarbageDisposed(GarbageBag garbageBag)
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		int removedCount = jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => x.garbageBag == garbageBag);
		// A bag that is not in this job's list earns nothing and changes nothing.
		if (removedCount == 0)
		{
			return;
		}
		moneyEarnt += moneyPerBagDisposed;
		// Without this, the bag's later destruction would run OnServerGarbageBagDumped and count a
		// disposed bag as dumped.
		garbageBag.GetNetworkObject().onDestroy.RemoveCallback(OnServerGarbageBagDumped);
		// Also drops entries whose bag no longer exists, so vanished bags cannot keep the list
		// from emptying.
		jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => !x.garbageBag);
		ServerGarbageBagDisposed(garbageBag);
		// For example, three bags all disposed completes the job. If one was dumped earlier, the
		// final disposal fails it.
		if (jobInformation.garbageBagObjects.Count == 0)
		{
			if (bagsDumped == 0)
			{
				ServerJobCompleted();
			}
			else
			{
				ServerJobFailed("You dumped bags");
			}
		}
	}

	private void OnServerGarbageBagDumped(HawkNetworkObject networkObject)
	{
		// This parameter hides the mission's own networkObject field, so the server check and the
		// comparison below use the destroyed bag's network object.
		if (!networkObject.IsServer())
		{
			return;
		}
		// Null entries are removed here as well, so bags already gone from the network do not
		// keep the round open.
		jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => !x.garbageBag || x.garbageBag.GetNetworkObject() == networkObject);
		bagsDumped++;
		// As on the disposed path, a round with a dumped bag ends as a failure.
		if (jobInformation.garbageBagObjects.Count == 0)
		{
			ServerJobFailed("You dumped bags");
		}
	}

	private void ServerGarbageBagDisposed(GarbageBag garbageBag)
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		if (garbageBag)
		{
			IterateControllersOnJob(delegate(PlayerController controller)
			{
				// Sends the player's network ID and the bag's network ID to that player's owner,
				// so the client can update the objective for the right local player.
				networkObject.SendRPC(RPC_CLIENT_GARBAGE_DISPOSED, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID(), garbageBag.GetNetworkObject().GetNetworkID());
			});
		}
	}

	protected override void OnClientJobFinished(PlayerController playerController)
	{
		base.OnClientJobFinished(playerController);
		// Hides this player's arrows and icons on the remaining bags without removing them.
		foreach (GarbageBagObject garbageBagObject in jobInformation.garbageBagObjects)
		{
			if (garbageBagObject.garbageBag)
			{
				PointingArrow pointingArrow = garbageBagObject.garbageBag.GetComponentInChildren<PointingArrow>();
				if (pointingArrow)
				{
					pointingArrow.Hide(playerController);
				}
				MinimapIcon minimapIcon = garbageBagObject.garbageBag.gameObject.GetComponent<MinimapIcon>();
				if (minimapIcon)
				{
					minimapIcon.Hide(playerController);
				}
			}
		}
	}

	private void ClientGarbageDisposed(HawkNetReader reader, HawkRPCInfo info)
	{
		// Ignores this RPC unless it came from the host.
		if (!info.sender.IsHost)
		{
			return;
		}
		uint playerNetworkID = reader.ReadUInt32();
		uint garbageBagNetworkID = reader.ReadUInt32();
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerNetworkID);
		// Only a local player's client updates its copy of the list. The data read above is
		// ignored otherwise.
		if (playerControllerByNetworkID && playerControllerByNetworkID.IsLocal())
		{
			DynamicObject dynamicObject = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour<DynamicObject>(garbageBagNetworkID);
			if (dynamicObject)
			{
				GarbageBag garbageBag = dynamicObject.GetComponent<GarbageBag>();
				if (garbageBag)
				{
					jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject bag) => bag.garbageBag == garbageBag);
					Debug.Log("Client: " + typeof(GarbageJobMission)?.ToString() + " GarbageBag disposed " + garbageBag);
				}
			}
			// Dropping entries that no longer resolve keeps the collected count correct for bags
			// destroyed since the last sync.
			jobInformation.garbageBagObjects.RemoveAll((GarbageBagObject x) => !x.garbageBag);
			ClientUpdateObjective(playerControllerByNetworkID);
		}
	}

	protected override void OnClientJobInformation(PlayerController playerController)
	{
		base.OnClientJobInformation(playerController);
		foreach (GarbageBagObject garbageBagObject in jobInformation.garbageBagObjects)
		{
			if (garbageBagObject.garbageBag)
			{
				PointingArrow pointingArrow = garbageBagObject.garbageBag.GetComponentInChildren<PointingArrow>();
				if (!pointingArrow)
				{
					// The arrow is created the first time it is needed and reused on later job
					// information messages.
					pointingArrow = PointingArrow.AttachCreateInstance(garbageBagObject.garbageBag.transform, 2f, bUseFading: true);
				}
				if (pointingArrow)
				{
					pointingArrow.Show(playerController);
				}
				if (garbageBagMinimapSprite)
				{
					MinimapIcon minimapIcon = garbageBagObject.garbageBag.gameObject.GetComponent<MinimapIcon>();
					if (!minimapIcon)
					{
						minimapIcon = garbageBagObject.garbageBag.gameObject.AddComponent<MinimapIcon>();
						// A new icon is hidden for everyone, so only the player passed in is shown
						// it below.
						minimapIcon.HideAll();
					}
					if (minimapIcon)
					{
						// The clamp and sprite are applied again on each message, and for icons
						// that already existed.
						minimapIcon.SetClampToMinimap(bClampToMinimap: true);
						minimapIcon.SetIcon(garbageBagMinimapSprite, MinimapCategory.ActiveJob);
						minimapIcon.Show(playerController);
					}
				}
			}
		}
		ClientUpdateObjective(playerController);
	}

	private void ClientUpdateObjective(PlayerController playerController)
	{
		if (playerController && playerController.IsLocal() && objective)
		{
			int bagsLeft = jobInformation.garbageBagObjects.Count;
			int initialCount = jobInformation.initialCount;
			// For example, with an initial count of 6 and two bags left, the text reads "Collect
			// Trash 4/6". The clamp keeps the shown number between 0 and the initial count.
			int bagsCollected = Mathf.Clamp(initialCount - bagsLeft, 0, initialCount);
			objective.SetJobObjective("Collect Trash " + bagsCollected + "/" + initialCount, playerController);
		}
	}

	public override IHawkMessage GetJobInformationMessage()
	{
		return jobInformation;
	}

	protected override void OnDrawGizmos()
	{
		base.OnDrawGizmos();
		Gizmos.color = Color.magenta;
		if (garbageSpawnParent)
		{
			foreach (Transform item in garbageSpawnParent)
			{
				Gizmos.DrawWireCube(item.position + Vector3.up * 0.5f, Vector3.one);
			}
		}
	}
}
