/*
 * Keeps a set of scroll clue markers in step with the ancient trials mission. On start it binds to
 * the mission if it is active, or lights every marker if the mission is already completed, and it
 * registers for later starts. Once bound, each found or delivered change on the mission refreshes
 * all markers through UpdateScrolls. LitOrderAnimation flashes, in a fixed order, the markers of
 * scrolls that are neither found nor delivered, then restores their normal state.
 */
using System;
using System.Collections;
using UnityEngine;

public class AncientTrialMissionScrollClues : MonoBehaviour
{
	[SerializeField]
	private AncientTrialMissionScrollCluesData[] scrollClues;

	[SerializeField]
	[WorldMission]
	private string ancientTrialMissionGUIDStr;

	private Guid ancientTrialMissionGUID;

	private WorldMissionWobblyIslandAncientTrials mission;

	private void Start()
	{
		// If the string fails to parse, nothing is bound or registered and the markers keep their
		// scene state.
		if (Guid.TryParse(ancientTrialMissionGUIDStr, out ancientTrialMissionGUID))
		{
			WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientTrialMissionGUID);
			if (activeMission)
			{
				OnMissionStarted(activeMission);
			}
			else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientTrialMissionGUID))
			{
				// With the mission already completed there is no mission object; the override lights
				// every marker without one.
				UpdateScrolls(bOverrideComplete: true);
			}
			// This is registered even after an already active mission has been bound, so a later
			// start of the same mission binds again.
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientTrialMissionGUID, OnMissionStarted);
		}
	}

	private void OnDestroy()
	{
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientTrialMissionGUID, OnMissionStarted);
		}
		// Unhooks the mission events so the destroyed component is no longer called back.
		UnhookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged += OnScrollsDeliveredChanged;
			mission.onScrollsFoundChanged += OnScrollsFoundChanged;
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onScrollsDeliveredChanged -= OnScrollsDeliveredChanged;
			mission.onScrollsFoundChanged -= OnScrollsFoundChanged;
		}
	}

	private void OnMissionStarted(WorldMission mission)
	{
		// The cast yields null for any other mission type, and hooking and UpdateScrolls then do
		// nothing.
		this.mission = mission as WorldMissionWobblyIslandAncientTrials;
		HookMissionCallbacks();
		UpdateScrolls();
	}

	private void OnScrollsFoundChanged(AncientTrialsScrollChestType scrollChestType, bool bFound)
	{
		UpdateScrolls();
	}

	private void OnScrollsDeliveredChanged(AncientTrialsScrollChestType scrollChestType, bool bDelivered)
	{
		UpdateScrolls();
	}

	/// <summary>
	/// Does nothing until a mission is bound, unless overridden as complete; the override flag is
	/// passed through to each marker.
	/// </summary>
	private void UpdateScrolls(bool bOverrideComplete = false)
	{
		if (mission || bOverrideComplete)
		{
			for (int i = 0; i < scrollClues.Length; i++)
			{
				scrollClues[i].UpdateFound(mission, bOverrideComplete);
			}
		}
	}

	private void SetLit(AncientTrialsScrollChestType scrollChestType, bool bLit)
	{
		for (int i = 0; i < scrollClues.Length; i++)
		{
			// Every marker whose chest type matches is set, so several markers may share one type.
			if (scrollClues[i].GetScrollChestType() == scrollChestType)
			{
				scrollClues[i].SetLit(bLit);
			}
		}
	}

	public IEnumerator LitOrderAnimation()
	{
		// A chest type missing from this array is never flashed.
		AncientTrialsScrollChestType[] litOrder = new AncientTrialsScrollChestType[4]
		{
			AncientTrialsScrollChestType.ZiplineCave,
			AncientTrialsScrollChestType.FallingRocksCave,
			AncientTrialsScrollChestType.PondCave,
			AncientTrialsScrollChestType.CoinCave
		};
		int i = 0;
		while (i < litOrder.Length)
		{
			AncientTrialsScrollChestType scrollChestType = litOrder[i];
			// Without a bound mission nothing flashes. Each eligible scroll takes one second, so
			// two scrolls that are neither found nor delivered make the animation last two
			// seconds.
			if (mission && !mission.IsScrollDelivered(scrollChestType) && !mission.IsScrollFound(scrollChestType))
			{
				SetLit(scrollChestType, bLit: true);
				yield return new WaitForSeconds(0.5f);
				SetLit(scrollChestType, bLit: false);
				yield return new WaitForSeconds(0.5f);
			}
			i++;
		}
		// Puts every marker back to its found state after the temporary lit states.
		UpdateScrolls();
	}
}
