/*
 * Counts jellies dropped into a deposit trigger and shows or hides the deposit visual as the
 * basement mission moves on. A trigger entry whose asset id matches the jelly prefab sends a check
 * RPC, with the jelly's network id, to the owner of every player controller in range. A receiving
 * peer that has local players in range, and whose mission state allows it, increments the
 * delivered count, plays feedback, hides the jelly and tells every other peer to hide and destroy
 * it. Mission events keep depositRendererGameObject visible from engine placement until all
 * jellies are delivered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionJellyDeposit : HawkNetworking.HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_CHECK_JELLY;

	private byte RPC_SERVER_CONFIRM_JELLY;

	[SerializeField]
	private ColliderTriggerEvent triggerEvent;

	[SerializeField]
	private HawkNetworking.HawkNetworkBehaviour jellyPrefab;

	[SerializeField]
	[FMODUnity.EventRef]
	private string deliveredSound = "event:/UI/UI_DeliverItem_JellyMission";

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[WorldMission]
	[SerializeField]
	private string jellyBasementGUIDStr;

	[SerializeField]
	private MissionDialogScriptableObject lastJellyDialog;

	[SerializeField]
	private GameObject depositRendererGameObject;

	[SerializeField]
	private BaseParticle deliveredParticlePrefab;

	private WorldMissionWobblyIslandJellyManBasement mission;

	private Guid jellyBasementGUID;

	/// <summary>
	/// Non-null while the final-delivery cutscene runs, and cleared when it ends, so only one such
	/// cutscene runs at a time.
	/// </summary>
	private Coroutine lastJellyCutsceneCoroutine;

	/// <summary>
	/// Last object that entered the trigger and the Time.time of that entry, used to ignore the
	/// same object re-entering within 0.5 seconds.
	/// </summary>
	private HawkNetworking.HawkNetworkBehaviour previousCheck;

	private float timeChecked;

	public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_CHECK_JELLY = networkObject.RegisterRPC(ClientCheckJelly);
		RPC_SERVER_CONFIRM_JELLY = networkObject.RegisterRPC(ServerConfirmJelly);
	}

	public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		triggerEvent.onTriggerEnter.AddListener(OnTriggerEventEnter);
		// If the GUID fails to parse, the mission lookup and start callback are skipped, but the
		// trigger listener above is already registered.
		if (!Guid.TryParse(jellyBasementGUIDStr, out jellyBasementGUID))
		{
			return;
		}
		WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(jellyBasementGUID);
		if (activeMission)
		{
			OnMissionStarted(activeMission);
		}
		UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(jellyBasementGUID, OnMissionStarted);
	}

	private void OnDestroy()
	{
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(jellyBasementGUID, OnMissionStarted);
		}
		UnhookMissionCallbacks();
	}

	private void OnMissionStarted(WorldMission worldMission)
	{
		mission = worldMission as WorldMissionWobblyIslandJellyManBasement;
		// Catches up on progress made before this hook: engine placed with jellies still
		// outstanding shows the deposit visual.
		if (mission.HasPlacedEngine() && !mission.HasDeliveredJellys())
		{
			OnEnginePlaced();
		}
		HookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onEnginePlaced += OnEnginePlaced;
			mission.onJelliesDelivered += OnJelliesDelivered;
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onEnginePlaced -= OnEnginePlaced;
			mission.onJelliesDelivered -= OnJelliesDelivered;
		}
	}

	private void OnJelliesDelivered()
	{
		if (depositRendererGameObject)
		{
			depositRendererGameObject.SetActive(false);
		}
	}

	private void OnEnginePlaced()
	{
		if (depositRendererGameObject)
		{
			depositRendererGameObject.SetActive(true);
		}
	}

	private void OnTriggerEventEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		HawkNetworking.HawkNetworkBehaviour networkBehaviour = collider.GetComponentElseParent<HawkNetworking.HawkNetworkBehaviour>();
		// Debounce example: the same object entering at 10.0 and again at 10.3 seconds is ignored
		// the second time (0.3 < 0.5), but at 10.6 it is checked again.
		if (!networkBehaviour || (previousCheck == networkBehaviour && UnityEngine.Time.time - timeChecked < 0.5f))
		{
			return;
		}
		// Updated before the asset id test, so a non-jelly object also replaces the remembered
		// entry.
		previousCheck = networkBehaviour;
		timeChecked = UnityEngine.Time.time;
		if (networkBehaviour.GetAssetId() != jellyPrefab.GetAssetId() || !controllersRadius)
		{
			return;
		}
		// All controllers in range, not just local ones, so each owner gets one RPC per controller
		// it owns; the receiver decides whether the jelly counts.
		List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(false);
		for (int i = 0; i < playerControllers.Count; i++)
		{
			PlayerController playerController = playerControllers[i];
			if (playerController)
			{
				networkObject.SendRPC(RPC_CLIENT_CHECK_JELLY, playerController.networkObject.GetOwner(), networkBehaviour.networkObject.GetNetworkID());
			}
		}
	}

	private IEnumerator LastJellyCutscene(List<PlayerController> controllers)
	{
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, controllers, null, lastJellyDialog);
		lastJellyCutsceneCoroutine = null;
	}

	private void ClientCheckJelly(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		HawkNetworking.HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
		if (!hawkNetworkBehaviour || !Guid.TryParse(jellyBasementGUIDStr, out var basementMissionGuid))
		{
			return;
		}
		WorldMissionWobblyIslandJellyManBasement activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(basementMissionGuid) as WorldMissionWobblyIslandJellyManBasement;
		// The activeInHierarchy test stops a jelly already hidden on this peer, by an earlier
		// check or a confirm, from being counted again.
		if (activeMission && activeMission.HasCompletedBasementIntro() && !activeMission.HasDeliveredJellys() && activeMission.HasPlacedEngine() && hawkNetworkBehaviour.gameObject.activeInHierarchy)
		{
			List<PlayerController> playerControllers = controllersRadius.GetPlayerControllers(bLocalOnly: true);
			if (playerControllers.Count > 0)
			{
				activeMission.IncrementJellyDeliveredCount();
				// Tested after the increment, so the delivery that completes the set starts the
				// cutscene.
				if (activeMission.HasDeliveredJellys() && lastJellyCutsceneCoroutine == null)
				{
					lastJellyCutsceneCoroutine = StartCoroutine(LastJellyCutscene(playerControllers));
					if (depositRendererGameObject)
					{
						depositRendererGameObject.SetActive(value: false);
					}
				}
				if (!string.IsNullOrEmpty(deliveredSound))
				{
					FMODUnity.RuntimeManager.PlayOneShot(deliveredSound);
				}
				// Other peers hide the jelly and destroy its network object after 0.2 seconds in
				// ServerConfirmJelly; this peer only deactivates its own copy below.
				networkObject.SendRPC(RPC_SERVER_CONFIRM_JELLY, HawkNetworking.RPCRecievers.EveryoneElse, hawkNetworkBehaviour.networkObject.GetNetworkID());
				if (deliveredParticlePrefab && triggerEvent)
				{
					UnitySingleton<ParticleManager>.Instance.PopPlayPush(deliveredParticlePrefab, triggerEvent.transform.position, triggerEvent.transform.rotation, 1f, SoundRoom.None);
				}
				hawkNetworkBehaviour.gameObject.SetActive(value: false);
			}
		}
	}

	private void ServerConfirmJelly(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		HawkNetworking.HawkNetworkBehaviour hawkNetworkBehaviour = HawkNetworking.HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32());
		// A network id that resolves to something other than a jelly is ignored.
		if (hawkNetworkBehaviour && jellyPrefab && hawkNetworkBehaviour.GetAssetId() == jellyPrefab.GetAssetId())
		{
			hawkNetworkBehaviour.gameObject.SetActive(value: false);
			hawkNetworkBehaviour.networkObject.Destroy(0.2f);
		}
	}
}
