/*
 * Tracks a mission where four UFO parts (keys, battery, fuse, fuel) are collected as flags in
 * MissionBuildUFOData. Initial() sets the start flag, saves and starts the mission. OnMissionCheck
 * shows the part-delivery minimap icon only between that step and the point where every part is
 * held. Collect records new parts, sends the whole collected mask to onCollectedMaskUpdated and
 * saves. The cutscene completes the mission when it finishes, and completion gives the UFO vehicle
 * reward to each local player controller.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public class WorldMissionWobblyIslandBuildUFO : WorldMission
{
	public Action<MissionBuildUFOPart> onCollectedMaskUpdated;

	[SerializeField]
	private RewardVehicleData ufoVehicleReward;

	[SerializeField]
	private AssetReference cutsceneReference;

	[SerializeField]
	private MinimapIcon minimapIcon_DeliverParts;

	[SerializeField]
	private LocalizedString buildUFOTask;

	[SerializeField]
	private LocalizedString buildUFOTask_Battery;

	[SerializeField]
	private LocalizedString buildUFOTask_Fuel;

	[SerializeField]
	private LocalizedString buildUFOTask_Keys;

	[SerializeField]
	private LocalizedString buildUFOTask_Fuse;

	private Coroutine cutsceneCoroutine;

	/// <summary>
	/// The same object is returned from GetSaveData, so every flag and the collected-parts mask
	/// persist through it.
	/// </summary>
	private MissionBuildUFOData missionData = new MissionBuildUFOData();

	protected override void OnMissionCheck()
	{
		base.OnMissionCheck();
		// Once the initial step is saved, each check asks for the mission to start again, so a
		// reloaded save with that flag still gets the mission started.
		if (missionData.bInitial)
		{
			StartMissionIfNotAlready(bPromptPlayer: true);
		}
		if (minimapIcon_DeliverParts)
		{
			// The icon is hidden before the initial step and after all parts are collected, so it
			// is only visible while parts are still outstanding.
			if (HasCollectedThemAll() || !HasPlayedInitial())
			{
				minimapIcon_DeliverParts.SetGlobalVisible(bGlobalVisible: false);
			}
			else
			{
				minimapIcon_DeliverParts.SetGlobalVisible(bGlobalVisible: true);
			}
		}
	}

	protected override void OnStartMission()
	{
		base.OnStartMission();
	}

	protected override void OnMissionDataLoaded(object data)
	{
		base.OnMissionDataLoaded(data);
		// A loaded save that already holds every part but is not completed goes straight to the
		// cutscene, whose end completes the mission.
		if (HasCollectedThemAll() && !IsCompleted())
		{
			StartCutscene();
		}
	}

	public void Collect(MissionBuildUFOPart part)
	{
		// Collecting a part that is already held does nothing: no event and no save.
		if (!missionData.HasPart(part))
		{
			missionData.CollectPart(part);
			// Listeners receive the full mask of collected parts, not just the part that was
			// added.
			onCollectedMaskUpdated?.Invoke(GetCollectedMask());
			SaveMission();
		}
	}

	public bool HasCollected(MissionBuildUFOPart part)
	{
		return missionData.HasPart(part);
	}

	public bool HasCollectedThemAll()
	{
		return missionData.HasCollectedThemAll();
	}

	public void Initial()
	{
		if (!missionData.bInitial)
		{
			missionData.bInitial = true;
			SaveMission();
			StartMissionIfNotAlready(bPromptPlayer: true);
		}
	}

	public Coroutine StartCutscene()
	{
		// The coroutine field is never cleared, so the cutscene can start at most once per
		// component; later calls return null.
		if (cutsceneCoroutine != null)
		{
			return null;
		}
		cutsceneCoroutine = StartCoroutine(Cutscene_Enumerator());
		return cutsceneCoroutine;
	}

	private System.Collections.IEnumerator Cutscene_Enumerator()
	{
		yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(cutsceneReference);
		CompleteMission();
	}

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);
		System.Collections.Generic.List<PlayerController> localPlayerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();
		// With no reward asset assigned, completion grants nothing.
		if (ufoVehicleReward)
		{
			for (int i = 0; i < localPlayerControllers.Count; i++)
			{
				ufoVehicleReward.RewardLocal(localPlayerControllers[i]);
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	public override void GetMissionTasks(System.Collections.Generic.List<WorldMissionTask> outMissionTasks)
	{
		base.GetMissionTasks(outMissionTasks);
		// Before the initial step no tasks are listed. After it there is a heading and four part
		// tasks, each marked done once its part is collected.
		if (HasPlayedInitial())
		{
			outMissionTasks.Add(new WorldMissionTask(buildUFOTask, bTaskHeading: true, false));
			outMissionTasks.Add(new WorldMissionTask(buildUFOTask_Keys, bTaskHeading: false, HasCollected(MissionBuildUFOPart.Keys)));
			outMissionTasks.Add(new WorldMissionTask(buildUFOTask_Battery, bTaskHeading: false, HasCollected(MissionBuildUFOPart.Battery)));
			outMissionTasks.Add(new WorldMissionTask(buildUFOTask_Fuse, bTaskHeading: false, HasCollected(MissionBuildUFOPart.Fuse)));
			outMissionTasks.Add(new WorldMissionTask(buildUFOTask_Fuel, bTaskHeading: false, HasCollected(MissionBuildUFOPart.Fuel)));
		}
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return missionData;
	}

	public MissionBuildUFOPart GetCollectedMask()
	{
		return missionData.collectedParts;
	}

	public bool HasPlayedInitial()
	{
		return missionData.bInitial;
	}
}
