/*
 * Completes the mission when a job that the local player starts after the mission has begun is
 * completed on the client. On enable it hooks the employment component of every existing and
 * later-assigned local player controller. Each job reported by onJobStarted is tracked in
 * activeJobs and subscribed for completion. On disable it unhooks every controller and releases
 * each tracked job.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public class WorldMissionFirstJobData : WorldMissionSaveData
{
}

public class WorldMissionFirstJob : WorldMission
{
	[SerializeField]
	private LocalizedString task;

	private WorldMissionFirstJobData data = new WorldMissionFirstJobData();
	private List<JobMission> activeJobs = new List<JobMission>();

	protected override void OnEnable()
	{
		base.OnEnable();

		if (GameInstance.Instance)
		{
			// Handles controllers that already exist first, then subscribes for any assigned
			// later.
			GameInstance.Instance.IteratePlayerControllers(OnAssignedPlayerController);
			GameInstance.Instance.onAssignedPlayerController += OnAssignedPlayerController;
			GameInstance.Instance.onUnassignedPlayerController += OnUnassignedPlayerController;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();

		if (GameInstance.Instance)
		{
			GameInstance.Instance.IteratePlayerControllers(OnUnassignedPlayerController);
			GameInstance.Instance.onAssignedPlayerController -= OnAssignedPlayerController;
			GameInstance.Instance.onUnassignedPlayerController -= OnUnassignedPlayerController;

			// Iterates backwards because OnJobFinished removes entries from activeJobs.
			for (int i = activeJobs.Count - 1; i >= 0; --i)
			{
				OnJobFinished(null, activeJobs[i]);
			}
		}
	}

	protected override void OnCompleteMission(bool bPreviousCompleted)
	{
		base.OnCompleteMission(bPreviousCompleted);
	}

	private void OnAssignedPlayerController(PlayerController playerController)
	{
		// Only local players' jobs are observed.
		if (playerController && playerController.IsLocal())
		{
			PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
			if (employment)
			{
				employment.onJobStarted += OnJobStarted;
			}
		}
	}

	private void OnUnassignedPlayerController(PlayerController playerController)
	{
		if (playerController && playerController.IsLocal())
		{
			PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
			if (employment)
			{
				employment.onJobStarted -= OnJobStarted;
			}
		}
	}

	protected override void OnStartMission()
	{
		base.OnStartMission();

		StartMissionIfNotAlready(true);
	}

	private void OnJobStarted(PlayerController playerController, JobMission jobMission)
	{
		// Jobs started before the mission began are ignored.
		if (HasMissionStarted() && jobMission)
		{
			activeJobs.Add(jobMission);
			jobMission.onClientJobCompleted += OnClientJobCompleted;
		}
	}

	private void OnJobFinished(PlayerController playerController, JobMission jobMission)
	{
		if (jobMission)
		{
			// Only unsubscribes jobs that this mission was tracking, so an untracked or repeated
			// call does nothing.
			if (activeJobs.Remove(jobMission))
			{
				jobMission.onClientJobCompleted -= OnClientJobCompleted;
			}
		}
	}

	private void OnClientJobCompleted(PlayerController controller)
	{
		CompleteMission();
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
