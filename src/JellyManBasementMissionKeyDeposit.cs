/*
 * Unlocks the basement when the key prefab is dropped into a trigger. Trigger entries are
 * debounced per object for 0.5 seconds and filtered by the key's asset id. Then the owner of each
 * player controller in range is sent a check RPC with the key's network id. A receiving peer whose
 * active basement mission is still locked unlocks it, plays the door sound, hides the key and asks
 * every other peer to hide it and destroy its network object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionKeyDeposit : HawkNetworking.HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_CHECK_KEY;

	private byte RPC_SERVER_CONFIRM_KEY;

	[SerializeField]
	private ColliderTriggerEvent triggerEvent;

	[SerializeField]
	private HawkNetworking.HawkNetworkBehaviour keyPrefab;

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[WorldMission]
	[SerializeField]
	private string jellyBasementGUIDStr;

	[FMODUnity.EventRef]
	[SerializeField]
	private string doorUnlockedSound;

	private HawkNetworking.HawkNetworkBehaviour previousCheck;

	private float timeChecked;

	public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_CHECK_KEY = networkObject.RegisterRPC(ClientCheckKey);
		RPC_SERVER_CONFIRM_KEY = networkObject.RegisterRPC(ServerConfirmKey);
	}

	public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEnter);
	}

	private void OnTriggerEventEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		HawkNetworking.HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworking.HawkNetworkBehaviour>();
		// Re-entry of the same object within 0.5 seconds of its last check is dropped;
		// previousCheck is updated even for objects that turn out not to be the key.
		if (!networkBehaviour || (previousCheck == networkBehaviour && UnityEngine.Time.time - timeChecked < 0.5f))
		{
			return;
		}
		previousCheck = networkBehaviour;
		timeChecked = UnityEngine.Time.time;
		if (networkBehaviour.GetAssetId() != keyPrefab.GetAssetId() || !controllersRadius)
		{
			return;
		}
		List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(false);
		for (int i = 0; i < playerControllers.Count; i++)
		{
			PlayerController playerController = playerControllers[i];
			if (playerController)
			{
				networkObject.SendRPC(RPC_CLIENT_CHECK_KEY, playerController.networkObject.GetOwner(), networkBehaviour.networkObject.GetNetworkID());
			}
		}
	}

	private void ClientCheckKey(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		HawkNetworking.HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
		if (hawkNetworkBehaviour && Guid.TryParse(jellyBasementGUIDStr, out var basementMissionGuid))
		{
			WorldMissionWobblyIslandJellyManBasement activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(basementMissionGuid) as WorldMissionWobblyIslandJellyManBasement;
			// Mission state alone gates the unlock: once HasUnlockedBasement is true, later checks
			// for other controllers do nothing.
			if (activeMission && !activeMission.HasUnlockedBasement())
			{
				activeMission.UnlockBasement();
				if (!string.IsNullOrEmpty(doorUnlockedSound))
				{
					FMODUnity.RuntimeManager.PlayOneShot(doorUnlockedSound);
				}
				// Hidden here at once; other peers hide it when ServerConfirmKey arrives.
				hawkNetworkBehaviour.gameObject.SetActive(value: false);
				networkObject.SendRPC(RPC_SERVER_CONFIRM_KEY, HawkNetworking.RPCRecievers.EveryoneElse, hawkNetworkBehaviour.networkObject.GetNetworkID());
			}
		}
	}

	private void ServerConfirmKey(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		HawkNetworking.HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
		// Hides the object at once and destroys its network object after 0.2 seconds, but only
		// when its asset id matches the key prefab.
		if (hawkNetworkBehaviour && keyPrefab && hawkNetworkBehaviour.GetAssetId() == keyPrefab.GetAssetId())
		{
			hawkNetworkBehaviour.gameObject.SetActive(value: false);
			hawkNetworkBehaviour.networkObject.Destroy(0.2f);
		}
	}
}
