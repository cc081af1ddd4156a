/*
 * Runs the networked hat handoff for the ancient trials mission. A local Interact plays a dialog
 * when the mission is completed, when the hat is delivered or when scrolls are still undelivered.
 * Otherwise it asks the server, which reserves the interaction for that player's controller, tells
 * all clients it is unavailable and confirms to the sender. The confirmed client plays the hat
 * cutscene, then asks the server to spawn the hat. The server spawns it at spawnTransform, has the
 * other clients play a particle at it, changes the second guy's hat and releases the reservation.
 * Availability returns thirty seconds after a spawn, or at once if the waiting controller is
 * destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionWhirlPoolHat : HawkNetworkBehaviour
{
	/// <summary>
	/// Used in two places: the delay after a spawn before the server is available again, and the
	/// minimum gap since the last local Interact before IsAvaliableToEnter allows entry while the
	/// hat is still owed.
	/// </summary>
	private const float SpawnAnotherTime = 30f;

	/// <summary>
	/// These RPC ids are assigned in RegisterRPCs and address the SendRPC calls below.
	/// </summary>
	private byte RPC_SERVER_REQUEST_INTERACTION;

	private byte RPC_CLIENT_CONFIRM_INTERACTION;

	private byte RPC_CLIENT_SET_AVALIABLE;

	private byte RPC_SERVER_REQUEST_SPAWN_HAT;

	private byte RPC_CLIENT_ON_HAT_SPAWNED;

	[SerializeField]
	[WorldMission]
	private string ancientMissionGUIDStr;

	[SerializeField]
	private MissionDialogScriptableObject missionCompletedDialog;

	[SerializeField]
	private MissionDialogScriptableObject notDeliveredAllScrollDialog;

	[SerializeField]
	private MissionDialogScriptableObject gettingHatAllScrollDialog;

	[SerializeField]
	private GameObject hatPrefab;

	[SerializeField]
	private Transform spawnTransform;

	[SerializeField]
	private BaseParticle vanishParticlePrefab;

	[SerializeField]
	private CameraFocusTransition guy1CameraFocus;

	[SerializeField]
	private CameraFocusTransition guy2CameraFocus;

	[SerializeField]
	private CharacterCustomize guy2CharacterCustomize;

	[ClothingPieceMenu(ClothingSelectionType.Hat)]
	[SerializeField]
	private ClothingHat ancientHatPrefab;

	[ClothingPieceMenu(ClothingSelectionType.Hat)]
	[SerializeField]
	private ClothingHat normalHatPrefab;

	/// <summary>
	/// Local time of the last Interact call, recorded even when that call later returns early.
	/// </summary>
	private float lastInteractTime;

	/// <summary>
	/// On the server, the controller whose interaction was confirmed; only it may request the
	/// spawn.
	/// </summary>
	private PlayerController awaitingController;

	/// <summary>
	/// Clients receive this through ClientSetAvaliable; the server changes it only through
	/// ServerSetAvaliable.
	/// </summary>
	private bool bIsAvaliable = true;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_REQUEST_INTERACTION = networkObject.RegisterRPC(ServerRequestInteraction);
		// The confirm id is bound to ClientRequestInteraction, which starts the client cutscene.
		RPC_CLIENT_CONFIRM_INTERACTION = networkObject.RegisterRPC(ClientRequestInteraction);
		RPC_CLIENT_SET_AVALIABLE = networkObject.RegisterRPC(ClientSetAvaliable);
		RPC_SERVER_REQUEST_SPAWN_HAT = networkObject.RegisterRPC(ServerRequestSpawnHat);
		RPC_CLIENT_ON_HAT_SPAWNED = networkObject.RegisterRPC(ClientOnHatSpawned);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	public void Interact(PlayerController playerController)
	{
		if (networkObject == null)
		{
			return;
		}
		// Recorded before the mission checks, so every attempt restarts the gap checked in
		// IsAvaliableToEnter.
		lastInteractTime = Time.time;
		if (!Guid.TryParse(ancientMissionGUIDStr, out var missionGUID))
		{
			return;
		}
		if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
		{
			// This does not return. When no active mission is found, the method returns just
			// below, after starting this dialog.
			StartCoroutine(PlayDialog(missionCompletedDialog, playerController));
		}
		WorldMissionWobblyIslandAncientTrials worldMissionWobblyIslandAncientTrials = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandAncientTrials;
		if (!worldMissionWobblyIslandAncientTrials)
		{
			return;
		}
		if (worldMissionWobblyIslandAncientTrials.HasDeliveredHat())
		{
			StartCoroutine(PlayDialog(missionCompletedDialog, playerController));
		}
		else if (!worldMissionWobblyIslandAncientTrials.HasDeliveredAllScrolls())
		{
			StartCoroutine(PlayDialog(notDeliveredAllScrollDialog, playerController));
		}
		else
		{
			// The server alone decides, and it drops the request while another controller is
			// waiting.
			networkObject.SendRPC(RPC_SERVER_REQUEST_INTERACTION, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
		}
	}

	/// <summary>
	/// Returns false only when there is no network object, when the id fails to parse, or while the
	/// hat is owed and either the server has reserved it or under thirty seconds have passed since
	/// the last Interact. For example, an interaction at time 100 blocks entry until 130.
	/// </summary>
	public bool IsAvaliableToEnter()
	{
		if (networkObject == null)
		{
			return false;
		}
		if (!Guid.TryParse(ancientMissionGUIDStr, out var missionGUID))
		{
			return false;
		}
		if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
		{
			return true;
		}
		WorldMissionWobblyIslandAncientTrials worldMissionWobblyIslandAncientTrials = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) as WorldMissionWobblyIslandAncientTrials;
		if (worldMissionWobblyIslandAncientTrials)
		{
			if (worldMissionWobblyIslandAncientTrials.HasDeliveredHat())
			{
				return true;
			}
			if (!worldMissionWobblyIslandAncientTrials.HasDeliveredAllScrolls())
			{
				return true;
			}
			if (bIsAvaliable && Time.time - lastInteractTime >= SpawnAnotherTime)
			{
				return true;
			}
			return false;
		}
		// No matching active mission also allows entry.
		return true;
	}

	private void ServerSetAvaliable(bool bIsAvaliable)
	{
		// Only the server changes the flag, and only on an actual change, so repeated calls send
		// no extra RPC.
		if (this.bIsAvaliable != bIsAvaliable && !(networkObject == null) && networkObject.IsServer())
		{
			this.bIsAvaliable = bIsAvaliable;
			networkObject.SendRPC(RPC_CLIENT_SET_AVALIABLE, true, RPCRecievers.All, bIsAvaliable);
			// Becoming available puts the ancient hat back on the second guy, replacing the normal
			// hat set at spawn.
			if (bIsAvaliable && guy2CharacterCustomize)
			{
				guy2CharacterCustomize.SetClothingPiece(ClothingSelectionType.Hat, ancientHatPrefab);
			}
		}
	}

	private IEnumerator PlayDialog(MissionDialogScriptableObject missionDialog, PlayerController playerController)
	{
		if (missionDialog && playerController)
		{
			yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, guy1CameraFocus, missionDialog);
		}
	}

	private IEnumerator PlayGettingHatCutscene(PlayerController playerController)
	{
		if (!playerController)
		{
			yield break;
		}
		List<PlayerController> controllers = new List<PlayerController> { playerController };
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers);
		if (gettingHatAllScrollDialog)
		{
			yield return gettingHatAllScrollDialog.PlayDialogLocally(new List<PlayerController> { playerController }, OnGettingHatDialogIndexPlayed);
		}
		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
		// Sent after the cutscene ends. The server accepts it only from this controller's owner
		// while this controller is the waiting one.
		networkObject.SendRPC(RPC_SERVER_REQUEST_SPAWN_HAT, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
	}

	private IEnumerator OnGettingHatDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		// Dialog line indexes switch the camera: 0 and 4 go to the first guy and 3 to the second.
		// Other lines keep the current camera.
		switch (dialogIndex)
		{
		case 0:
			if (guy1CameraFocus)
			{
				yield return guy1CameraFocus.SetToCamera(controllers, bSnap: true);
			}
			break;
		case 3:
			if (guy2CameraFocus)
			{
				yield return guy2CameraFocus.SetToCamera(controllers, bSnap: true);
			}
			break;
		case 4:
			if (guy1CameraFocus)
			{
				yield return guy1CameraFocus.SetToCamera(controllers, bSnap: true);
			}
			break;
		}
	}

	private void AssignAwaitingController(PlayerController playerController)
	{
		awaitingController = playerController;
		// If the controller is destroyed while waiting, this callback frees the reservation
		// without the thirty second delay.
		playerController.onDestroy.AddCallback(OnAwaitingControllerDestroyed);
		ServerSetAvaliable(bIsAvaliable: false);
	}

	private void UnassignAwaitingController(PlayerController playerController)
	{
		// Only the current waiting controller is released.
		if (!(playerController != awaitingController) && awaitingController)
		{
			awaitingController = null;
			playerController.onDestroy.RemoveCallback(OnAwaitingControllerDestroyed);
			// The server stays unavailable for SpawnAnotherTime after the hat spawns.
			StartCoroutine(MakeAvaliableAgaintCo());
		}
	}

	private void OnAwaitingControllerDestroyed(HawkNetworkBehaviour playerController)
	{
		awaitingController = null;
		ServerSetAvaliable(bIsAvaliable: true);
	}

	private IEnumerator MakeAvaliableAgaintCo()
	{
		yield return new WaitForSeconds(SpawnAnotherTime);
		ServerSetAvaliable(bIsAvaliable: true);
	}

	private void ClientOnHatSpawned(HawkNetReader reader, HawkRPCInfo info)
	{
		// The hat may not yet exist on this client, so the particle waits for the network object
		// with the id that was sent.
		StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(reader.ReadUInt32(), delegate(HawkNetworkBehaviour x)
		{
			if (x && vanishParticlePrefab)
			{
				UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, x.transform.position, x.transform.rotation, 1f, SoundRoom.None);
			}
		}));
	}

	private void ServerRequestSpawnHat(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			uint networkID = reader.ReadUInt32();
			PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
			// Requiring the owner and the reserved controller means each reservation yields at
			// most one hat, because unassigning clears awaitingController.
			if (playerControllerByNetworkID && playerControllerByNetworkID.networkObject.GetOwner() == info.sender && awaitingController == playerControllerByNetworkID && spawnTransform && hatPrefab)
			{
				NetworkPrefab.SpawnNetworkPrefab(hatPrefab, delegate(HawkNetworkBehaviour x)
				{
					if (x)
					{
						// The server is excluded, so the particle RPC goes to clients only.
						networkObject.SendRPC(RPC_CLIENT_ON_HAT_SPAWNED, RPCRecievers.AllExceptServer, x.networkObject.GetNetworkID());
					}
				}, spawnTransform.position, spawnTransform.rotation, null, true, false, false, true);
				if (guy2CharacterCustomize)
				{
					guy2CharacterCustomize.SetClothingPiece(ClothingSelectionType.Hat, normalHatPrefab);
				}
				UnassignAwaitingController(playerControllerByNetworkID);
			}
		}
	}

	private void ClientRequestInteraction(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only a confirmation sent by the host is accepted.
		if (!info.sender.IsHost)
		{
			return;
		}
		uint networkID = reader.ReadUInt32();
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
		// The cutscene plays only on the machine where the controller is local.
		if (playerControllerByNetworkID && playerControllerByNetworkID.IsLocal())
		{
			StartCoroutine(PlayGettingHatCutscene(playerControllerByNetworkID));
		}
	}

	private void ServerRequestInteraction(HawkNetReader reader, HawkRPCInfo info)
	{
		if (networkObject.IsServer())
		{
			uint networkID = reader.ReadUInt32();
			PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(networkID);
			// One waiting controller at a time; requests made during a reservation are dropped.
			if (playerControllerByNetworkID && playerControllerByNetworkID.networkObject.GetOwner() == info.sender && !awaitingController)
			{
				AssignAwaitingController(playerControllerByNetworkID);
				// The confirmation goes back only to the requester.
				networkObject.SendRPC(RPC_CLIENT_CONFIRM_INTERACTION, info.sender, networkID);
			}
		}
	}

	private void ClientSetAvaliable(HawkNetReader reader, HawkRPCInfo info)
	{
		bIsAvaliable = reader.ReadBoolean();
	}
}
