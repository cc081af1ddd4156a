/*
 * Opens the race door once the ancient trials are post completed. The door's interact check reads
 * a flag that is set, together with the animator's bLit parameter, when the mission is already
 * completed on start, when the bound mission reports post completion, or when it raises that event
 * later. Until then, binding a started mission clears the flag and leaves the door unlit.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialRaceMissionDoor : MonoBehaviour
{
	[SerializeField]
	[WorldMission]
	private string ancientMissionGUIDStr;

	[SerializeField]
	private TransitionDoorActionInteract actionInteract;

	[SerializeField]
	private Animator animator;

	private Guid ancientMissionGUID;

	private WorldMissionWobblyIslandAncientTrials mission;

	private bool bDoorInteractable;

	private void Start()
	{
		if (Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
			{
				// A completed mission skips binding, though the start callback below is still
				// registered.
				OnPostCompletedTrials();
			}
			else
			{
				WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
				if (activeMission)
				{
					OnMissionStarted(activeMission);
				}
			}
			UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
		}
		if (actionInteract)
		{
			// The check is added even when the id fails to parse, and the door then stays
			// uninteractable.
			actionInteract.isInteractable.AddCallback(IsDoorInteractable);
		}
	}

	private void OnDestroy()
	{
		UnhookMissionCallbacks();
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
		}
	}

	private void OnMissionStarted(WorldMission mission)
	{
		this.mission = mission as WorldMissionWobblyIslandAncientTrials;
		HookMissionCallbacks();
	}

	private void HookMissionCallbacks()
	{
		if (mission)
		{
			mission.onPostCompletedTrials += OnPostCompletedTrials;
			// Binding applies the current state at once instead of waiting for the event.
			if (mission.HasPostCompletedTrials())
			{
				OnPostCompletedTrials();
			}
			else
			{
				OnNotPostCompletedTrials();
			}
		}
	}

	private void UnhookMissionCallbacks()
	{
		if (mission)
		{
			mission.onPostCompletedTrials -= OnPostCompletedTrials;
		}
	}

	private void OnPostCompletedTrials()
	{
		bDoorInteractable = true;
		if (animator)
		{
			animator.SetBool("bLit", value: true);
		}
	}

	private void OnNotPostCompletedTrials()
	{
		bDoorInteractable = false;
		if (animator)
		{
			animator.SetBool("bLit", value: false);
		}
	}

	private bool IsDoorInteractable(PlayerController playerController)
	{
		return bDoorInteractable;
	}
}
