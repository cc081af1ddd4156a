/*
 * Sends a local player who enters characterTrigger back to a random spawn point while the basement
 * mission needs it, then shows a short random dialog. The client asks the server, passing its
 * controller's network id. The server checks that the sender owns that controller, respawns it
 * through the gamemode and, once it has spawned, sends an RPC to that owner. The owner starts the
 * dialog only if that RPC came from the host.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionRespawnAreaSteeringWheel : HawkNetworking.HawkNetworkSubBehaviour
{
	private byte RPC_SERVER_RESPAWN;

	private byte RPC_CLIENT_ON_RESPAWNED;

	[WorldMission]
	[SerializeField]
	private string jellyBasementMissionGUIDStr;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[SerializeField]
	private PlayerCharacterSpawnPoint[] spawnPoints;

	[SerializeField]
	private MissionDialogScriptableObject[] respawnDialogs;

	[SerializeField]
	private CameraFocusTransition jellyManCamera;

	public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_RESPAWN = networkObject.RegisterRPC(ServerRespawn);
		RPC_CLIENT_ON_RESPAWNED = networkObject.RegisterRPC(ClientOnRespawned);
	}

	public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
	}

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		if (!Guid.TryParse(jellyBasementMissionGUIDStr, out var missionGuid))
		{
			return;
		}
		WorldMissionWobblyIslandJellyManBasement activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandJellyManBasement>(missionGuid);
		// Active mission: respawn until the jelly car is built. Inactive mission: respawn unless
		// it is already completed. An unparseable GUID skips both.
		if (activeMission)
		{
			if (!activeMission.IsJellyCarBuilt())
			{
				ClientRespawnPlayer(playerCharacter.GetPlayerController());
			}
		}
		else
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid))
			{
				return;
			}
			ClientRespawnPlayer(playerCharacter.GetPlayerController());
		}
	}

	private void ClientRespawnPlayer(PlayerController playerController)
	{
		if (playerController && networkObject != null)
		{
			networkObject.SendRPC(RPC_SERVER_RESPAWN, HawkNetworking.RPCRecievers.Server, playerController.networkObject.GetNetworkID());
		}
	}

	private IEnumerator Cutscene(PlayerController playerController)
	{
		// With no dialogs nothing is shown; otherwise wait a second after the respawn and play one
		// dialog for this controller only.
		if (respawnDialogs.Length == 0)
		{
			yield break;
		}
		yield return new WaitForSeconds(1f);
		// Integer Random.Range excludes the upper bound, so 3 dialogs give index 0, 1 or 2.
		int index = UnityEngine.Random.Range(0, respawnDialogs.Length);
		MissionDialogScriptableObject dialog = respawnDialogs[index];
		List<PlayerController> playerControllers = new List<PlayerController>
		{
			playerController
		};
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, playerControllers, jellyManCamera, dialog);
	}

	private void ServerRespawn(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
		// Rejects a request for a controller the sender does not own, so one peer cannot respawn
		// another's player, and does nothing without spawn points.
		if (!playerControllerByNetworkID || playerControllerByNetworkID.networkObject.GetOwner() != info.sender || spawnPoints.Length == 0)
		{
			return;
		}
		int spawnIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
		PlayerCharacterSpawnPoint spawnPoint = spawnPoints[spawnIndex];
		// A null slot in spawnPoints cancels the respawn rather than trying another point.
		if (spawnPoint)
		{
			BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
			if (gamemode)
			{
				gamemode.SpawnPlayerCharacter(playerControllerByNetworkID, delegate
				{
					if (playerControllerByNetworkID)
					{
						networkObject.SendRPC(RPC_CLIENT_ON_RESPAWNED, playerControllerByNetworkID.networkObject.GetOwner(), playerControllerByNetworkID.networkObject.GetNetworkID());
					}
				}, spawnPoint);
			}
		}
	}

	private void ClientOnRespawned(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		// Only a notice sent by the host starts the cutscene.
		if (info.sender.IsHost)
		{
			PlayerController playerControllerByNetworkID = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
			if (playerControllerByNetworkID)
			{
				StartCoroutine(Cutscene(playerControllerByNetworkID));
			}
		}
	}
}
