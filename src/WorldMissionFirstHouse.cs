using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

public class WorldMissionFirstHouseData : WorldMissionSaveData
{
}

public class WorldMissionFirstHouse : WorldMission
{
	[SerializeField]
	private AssetReference cutsceneReference;

	[SerializeField]
	private LocalizedString task;

	private WorldMissionFirstHouseData data = new WorldMissionFirstHouseData();

	protected override void OnStartMission()
	{
		base.OnStartMission();

		// Persists the started state before polling begins.
		StartMissionIfNotAlready(true);

		StartCoroutine(WaitTillPlayerBuysHouse());
    }

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);
	}

	/// <summary>
	/// The coroutine is tied to this component and stops if it is disabled or destroyed; it then
	/// restarts only when OnStartMission runs again.
	/// </summary>
	private IEnumerator WaitTillPlayerBuysHouse()
	{
		bool bBroughtHouse = false;

		// Try to find every second or so.  Not doing a callback because it could come in pre or post
		// a playercontroller spawn.  All the extra checks would make handling of a callback just easier to
		// poll for the result
		float startTime = Time.time;
		while (!bBroughtHouse)
		{
			yield return null;

			// Example: at 60 fps the controller lookup runs about once every 60 frames rather than
			// every frame.
			if (Time.time - startTime >= 1.0f)
			{
				startTime = Time.time;

				PlayerController playerController = GameInstance.Instance.GetFirstLocalPlayerController();
				if (playerController)
				{
					PlayerControllerUnlocker unlocker = playerController.GetPlayerControllerUnlocker();
					if (unlocker && (unlocker.GetLastHouseBrought() != null))
					{
						bBroughtHouse = true;
					}
				}
			}
		}
		
		// Completion waits until the cutscene coroutine finishes.
		yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(cutsceneReference);

		CompleteMission();
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
	{
		base.GetMissionTasks(outMissionTasks);

		outMissionTasks.Add(new WorldMissionTask(task, false, IsCompleted()));
	}

	public override WorldMissionSaveData GetSaveData()
	{
		return data;
	}
}
