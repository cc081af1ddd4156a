/*
 * Follows a separate fishing mission, named by a GUID string, and reacts to its caught-fish event.
 * Start hooks a fishing mission that is already active and registers a start callback for later
 * ones; OnDestroy removes both. Each catch starts this mission. The first time the fishing mission
 * reports every fish collected, a dialog cutscene plays and bFoundAllFishes is saved. From then
 * until CompleteFoundAllFishesCutscene saves its flag and completes the mission, OnMissionCheck
 * shows the old-fisherman minimap icon and marker.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class WorldMissionWobblyIslandFishingSuperYachtData : WorldMissionSaveData
{
	public bool bFoundAllFishes;

	public bool bFoundAllFishesCutscene;
}
public class WorldMissionWobblyIslandFishingSuperYacht : WorldMission
{
	[SerializeField]
	[WorldMission]
	private string fishingMissionGUIDStr;

	[SerializeField]
	private MissionDialogScriptableObject allFishDialog;

	[SerializeField]
	private MinimapIcon visitOldFishermanMinimapIcon;

	[SerializeField]
	private MissionShowGUID oldFisherManIcon;

	[SerializeField]
	private LocalizedString taskFishCaught;

	[SerializeField]
	private LocalizedString taskSpeakToFisherman;

	/// <summary>
	/// Filled by Start when the string parses as a GUID; it is used both to register and to remove
	/// the start callback.
	/// </summary>
	private Guid fishingMissionGUID;

	/// <summary>
	/// Set from the start callback. It is null if the started mission is not a WorldMissionFishing.
	/// </summary>
	private WorldMissionFishing fishingMission;

	private WorldMissionWobblyIslandFishingSuperYachtData data = new WorldMissionWobblyIslandFishingSuperYachtData();

	protected override void Awake()
	{
		base.Awake();
		// Both icons start hidden; OnMissionCheck shows them later in the right state.
		if (visitOldFishermanMinimapIcon)
		{
			visitOldFishermanMinimapIcon.SetGlobalVisible(bGlobalVisible: false);
		}
		if (oldFisherManIcon)
		{
			oldFisherManIcon.SetVisible(this, bVisible: false);
		}
	}

	protected override void Start()
	{
		base.Start();
		// If the string is not a valid GUID, nothing is hooked and no start callback is
		// registered.
		if (!Guid.TryParse(fishingMissionGUIDStr, out fishingMissionGUID))
		{
			return;
		}
		WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(fishingMissionGUID);
		// This handles a fishing mission that was already running before this Start; the callback
		// registered next handles ones that start later.
		if (activeMission)
		{
			OnFishingMissionStarted(activeMission);
		}
		UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(fishingMissionGUID, OnFishingMissionStarted);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		// The manager may already be gone during teardown, so the callback is only removed while
		// it still exists.
		if (UnitySingleton<WorldMissionManager>.InstanceExists)
		{
			UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(fishingMissionGUID, OnFishingMissionStarted);
		}
		UnhookFishingMissionCallbacks();
	}

	private void OnFishingMissionStarted(WorldMission mission)
	{
		// The as cast gives null for any other mission type, and hooking then does nothing.
		fishingMission = mission as WorldMissionFishing;
		HookFishingMissionCallbacks();
	}

	private void HookFishingMissionCallbacks()
	{
		if (fishingMission)
		{
			fishingMission.onCaughtFish += OnCaughtFish;
		}
	}

	private void UnhookFishingMissionCallbacks()
	{
		if (fishingMission)
		{
			fishingMission.onCaughtFish -= OnCaughtFish;
		}
	}

	protected override void OnMissionCheck()
	{
		base.OnMissionCheck();
		// The icons are shown only between finding all fish and the cutscene flag being set.
		if (HasCompletedFoundAllFishes() && !HasCompletedFoundAllFishesCutscene())
		{
			if (visitOldFishermanMinimapIcon)
			{
				visitOldFishermanMinimapIcon.SetGlobalVisible(bGlobalVisible: true);
			}
			if (oldFisherManIcon)
			{
				oldFisherManIcon.SetVisible(this, bVisible: true);
			}
		}
		else
		{
			if (oldFisherManIcon)
			{
				oldFisherManIcon.SetVisible(this, bVisible: false);
			}
			if (visitOldFishermanMinimapIcon)
			{
				visitOldFishermanMinimapIcon.SetGlobalVisible(bGlobalVisible: false);
			}
		}
	}

	private void OnCaughtFish(string fishAssetid, PlayerController controller)
	{
		StartMissionIfNotAlready(bPromptPlayer: true);
		// The cutscene starts only while the all-fish flag is still unset and the fishing mission
		// reports every fish collected.
		if (!HasCompletedFoundAllFishes() && fishingMission && fishingMission.HasCollectedAllFishes())
		{
			StartCoroutine(Cutscene(controller));
		}
	}

	private System.Collections.IEnumerator Cutscene(PlayerController playerController)
	{
		List<PlayerController> playerControllersLocal;
		// When a catching player is known, only that player is put in the cutscene; otherwise all
		// local players are.
		if (playerController)
		{
			playerControllersLocal = new List<PlayerController> { playerController };
		}
		else
		{
			playerControllersLocal = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
		}
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerControllersLocal);
		// The dialog is optional; without it the cutscene ends at once.
		if (allFishDialog)
		{
			yield return allFishDialog.PlayDialogLocally(playerControllersLocal);
		}
		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, playerControllersLocal);
		// The flag is only saved if at least one player controller took part.
		if (playerControllersLocal.Count > 0)
		{
			CompleteFoundAllFishes();
		}
	}

	public void CompleteFoundAllFishes()
	{
		// Setting the flag is idempotent, and a save happens only on the first call.
		if (!data.bFoundAllFishes)
		{
			data.bFoundAllFishes = true;
			SaveMission();
		}
	}

	public void CompleteFoundAllFishesCutscene()
	{
		if (!data.bFoundAllFishesCutscene)
		{
			data.bFoundAllFishesCutscene = true;
			SaveMission();
			// Setting this second flag is what completes the mission.
			CompleteMission();
		}
	}

	public bool HasCompletedFoundAllFishes()
	{
		return data.bFoundAllFishes;
	}

	public bool HasCompletedFoundAllFishesCutscene()
	{
		return data.bFoundAllFishesCutscene;
	}

	public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		base.GetMissionTasks(outMissionTasks);
		// Stats come from the first active fishing mission of that type, not from the hooked one.
		// With no active fishing mission, no tasks are added.
		WorldMissionFishing activeFishingMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionFishing>();
		if (activeFishingMission)
		{
			activeFishingMission.GetFishStats(out var outNumFishCollected, out var outTotalFishCount, out var _);
			// The catch task shows collected/total, e.g. 7 of 12, and is marked done once the
			// all-fish flag is set.
			outMissionTasks.Add(new WorldMissionTask(taskFishCaught, bTaskHeading:false,HasCompletedFoundAllFishes(),outNumFishCollected, outTotalFishCount));
			if (HasCompletedFoundAllFishes())
			{
				outMissionTasks.Add(new WorldMissionTask(taskSpeakToFisherman, bTaskHeading: false, IsCompleted()));
			}
		}
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return data;
	}
}
