/*
 * Shows one scroll object on a table for each delivered scroll of the ancient trials mission.
 * Objects up to the delivered count are activated in array order, and the rest are hidden. On
 * start it binds to the active mission, or shows every scroll if the mission is already completed,
 * and it refreshes whenever the mission's delivered scrolls change.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialMissionScrollTable : MonoBehaviour
{
	[SerializeField]
	[WorldMission]
	private string ancientMissionGUIDStr;

	[SerializeField]
	private GameObject[] scrollGameObjects;

	[SerializeField]
	private BaseParticle vanishParticlePrefab;

	private Guid ancientMissionGUID;

	private WorldMissionWobblyIslandAncientTrials mission;

	private void Start()
	{
		if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
		{
			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
			if (activeMission)
			{
				OnMissionStarted(activeMission);
			}
			else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
			{
				// A completed mission has no bound mission, so the override fills the whole table.
				UpdateScrolls(bOverrideComplete: true);
			}
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
		}
	}

	private void OnDestroy()
	{
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
		}
		UnhookMissionCallbacks();
	}

	private void OnMissionStarted(WorldMission mission)
	{
		this.mission = mission as WorldMissionWobblyIslandAncientTrials;
		HookMissionCallbacks();
		UpdateScrolls();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged += OnScrollsDeliveredChanged;
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged -= OnScrollsDeliveredChanged;
		}
	}

	private void OnScrollsDeliveredChanged(AncientTrialsScrollChestType scrollChestType, bool bDelivered)
	{
		UpdateScrolls();
	}

	private void UpdateScrolls(bool bOverrideComplete = false)
	{
		int deliveredCount = 0;
		if (!bOverrideComplete)
		{
			if (mission)
			{
				deliveredCount = mission.GetDeliveredScrollsCount();
			}
		}
		else
		{
			// MaxValue makes the Min below pick the array length, so every scroll is shown.
			deliveredCount = int.MaxValue;
		}
		// For example, two delivered scrolls with four objects show the first two and hide the
		// other two; with no bound mission the count is zero and all are hidden.
		int visibleCount = Mathf.Min(deliveredCount, scrollGameObjects.Length);
		int i = 0;
		for (; i < visibleCount; i++)
		{
			if (scrollGameObjects[i] && !scrollGameObjects[i].activeInHierarchy)
			{
				scrollGameObjects[i].SetActive(value: true);
				// The particle plays only when an object newly appears, not when a completed
				// mission fills the table at start.
				if (vanishParticlePrefab && !bOverrideComplete)
				{
					UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, scrollGameObjects[i].transform.position, scrollGameObjects[i].transform.rotation, 1f, SoundRoom.None);
				}
			}
		}
		// Continues from where the first loop stopped, skipping null entries.
		for (; i < scrollGameObjects.Length; i++)
		{
			if (scrollGameObjects[i])
			{
				scrollGameObjects[i].SetActive(value: false);
			}
		}
	}
}
