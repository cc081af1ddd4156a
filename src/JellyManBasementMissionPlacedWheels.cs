/*
 * Plays a cutscene for local players inside cutsceneRadius once the basement mission reports all
 * wheels placed. It follows the mission through start callbacks and the onPlacedAllWheels event. A
 * local player entering characterTrigger replays the cutscene if all wheels are placed but the
 * dialog was never marked as played. The mission records the dialog as played only when line index
 * 3 is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementMissionPlacedWheels : HawkNetworking.HawkNetworkSubBehaviour
{
	[SerializeField]
	[WorldMission]
	private string basementMissionGUIDStr;

	[SerializeField]
	private PlayerControllersRadius cutsceneRadius;

	[SerializeField]
	private CameraFocusTransition jellyManCamera;

	[SerializeField]
	private MissionDialogScriptableObject placedAllWheelsDialog;

	[SerializeField]
	private CameraFocusTransition doorCamera;

	[SerializeField]
	private WobblyPlayerCharacterTrigger characterTrigger;

	private Guid basementMissionGUID;

	private WorldMissionWobblyIslandJellyManBasement mission;

	public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (Guid.TryParse(basementMissionGUIDStr, out basementMissionGUID))
		{
			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(basementMissionGUID);
			if (activeMission)
			{
				OnMissionStarted(activeMission);
			}
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(basementMissionGUID, OnMissionStarted);
		}
		characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
	}

	private void OnDestroy()
	{
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(basementMissionGUID, OnMissionStarted);
		}
		UnhookMissionCallbacks();
	}

	private void OnMissionStarted(WorldMission mission)
	{
		this.mission = mission as WorldMissionWobblyIslandJellyManBasement;
		HookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onPlacedAllWheels += OnPlacedAllWheels;
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onPlacedAllWheels -= OnPlacedAllWheels;
		}
	}

	private void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
	{
		// Catch-up path: all wheels are placed but the dialog never reached index 3, for example
		// because no local player was in range when the event fired.
		if (mission && mission.HasPlacedAllWheels() && !mission.HasPlacedWheelsDialogPlayed())
		{
			OnPlacedAllWheels();
		}
	}

	private void OnPlacedAllWheels()
	{
		List<PlayerController> playerControllers = cutsceneRadius.GetPlayerControllers(bLocalOnly: true);
		// With no local player in range nothing plays and nothing is marked, which leaves the
		// trigger path above to retry.
		if (playerControllers.Count > 0)
		{
			StartCoroutine(Cutscene(playerControllers));
		}
	}

	private IEnumerator Cutscene(List<PlayerController> controllers)
	{
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, controllers, jellyManCamera, placedAllWheelsDialog, OnPlacedWheelDialogIndexPlayed);
	}

	private IEnumerator OnPlacedWheelDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		if (dialogIndex == 3)
		{
			if (doorCamera)
			{
				yield return doorCamera.SetToCamera(controllers);
			}
			yield return new WaitForSeconds(1f);
			if (mission)
			{
				mission.PlacedWheelsDialogPlayed();
			}
			yield return new WaitForSeconds(1f);
		}
	}
}
