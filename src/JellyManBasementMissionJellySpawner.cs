/*
 * Spawns a jelly at the chute's start point when a local player walks into a trigger during the
 * basement mission. The trigger handler sends a request RPC to the server. The server refuses
 * while a spawn is pending or while a dynamic object sits within one unit of endTransform;
 * otherwise it spawns through jellySpawner and tells all peers to play the chute sound.
 */
using System;
using UnityEngine;

public class JellyManBasementMissionJellySpawner : HawkNetworking.HawkNetworkBehaviour
{
	private byte RPC_SERVER_REQUEST_JELLY;

	private byte RPC_CLIENT_SPAWEND_JELLY;

	[SerializeField]
	private DynamicObjectLimitSpawner jellySpawner;

	[SerializeField]
	[FMODUnity.EventRef]
	private string spawnedSound = "event:/Objects/JellyManMission/Objects_JellyMission_JellyOutOfChute";

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	[SerializeField]
	private Transform startTransform;

	[SerializeField]
	private Transform endTransform;

	[SerializeField]
	private GameObject jellyPrefab;

	[WorldMission]
	[SerializeField]
	private string basementMissionGUIDStr;

	private bool bSpawning;

	private WorldMissionWobblyIslandJellyManBasement mission;

	private Guid basementMissionGUID;

	protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_REQUEST_JELLY = networkObject.RegisterRPC(ServerRequestJelly);
		RPC_CLIENT_SPAWEND_JELLY = networkObject.RegisterRPC(ClientSpawnedJelly);
	}

	protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		characterTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
		if (Guid.TryParse(basementMissionGUIDStr, out basementMissionGUID) && UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(basementMissionGUID))
		{
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(basementMissionGUID, OnMissionStarted);
		}
	}

	private void OnMissionStarted(WorldMission worldMission)
	{
		mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
		HookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		_ = (bool)mission;
	}

	private void UnhookMissionCallbacks()
	{
		_ = (bool)mission;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(basementMissionGUID, OnMissionStarted);
		}
		UnhookMissionCallbacks();
	}

	private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
	{
		WorldMissionWobblyIslandJellyManBasement jellyManBasementMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
		// Requests a jelly only while conveyor 0 has not finished delivering and the delivered
		// dialog has already played.
		if (jellyManBasementMission && !jellyManBasementMission.HasDeliveredJellysConveyor(0) && jellyManBasementMission.HasPlayedJellysDeliveredDialog())
		{
			ServerRequestJelly();
		}
	}

	/// <summary>
	/// Public entry point that only forwards to the server; the overload taking a reader is the RPC
	/// handler that does the spawning.
	/// </summary>
	public void ServerRequestJelly()
	{
		if (networkObject != null)
		{
			networkObject.SendRPC(RPC_SERVER_REQUEST_JELLY, HawkNetworking.RPCRecievers.Server);
		}
	}

	private void ClientSpawnedJelly(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		if (!string.IsNullOrEmpty(spawnedSound))
		{
			FMODUnity.RuntimeManager.PlayOneShot(spawnedSound, base.transform.position);
		}
	}

	private void ServerRequestJelly(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		// Set before ServerSpawn and cleared in its completion callback, so requests arriving
		// while a spawn is in flight are dropped.
		if (bSpawning)
		{
			return;
		}
		// Any DynamicObject, on a collider or its parent, within a 1-unit sphere at endTransform
		// (triggers ignored) blocks the spawn, so the chute exit must be clear.
		foreach (Collider collider in Physics.OverlapSphere(endTransform.position, 1f, LayerMask.GetMask("DynamicObject"), QueryTriggerInteraction.Ignore))
		{
			if (collider.GetComponentElseParent<DynamicObject>())
			{
				return;
			}
		}
		if (jellySpawner.IsSpawnable())
		{
			bSpawning = true;
			jellySpawner.ServerSpawn(jellyPrefab, delegate
			{
				bSpawning = false;
				// All peers, including the server, play the spawned sound at the spawner's
				// position.
				networkObject.SendRPC(RPC_CLIENT_SPAWEND_JELLY, HawkNetworking.RPCRecievers.All);
			}, startTransform.position, startTransform.rotation);
		}
	}
}
