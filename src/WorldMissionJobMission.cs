/*
 * Queues one job prefab at the job dispenser whose GUID is configured, when the mission starts. It
 * completes the mission once that dispenser reports a client job with the same asset id.
 * Completing the mission removes the queued job and unsubscribes; destruction also unsubscribes.
 */
using System;
using UnityEngine;

public class WorldMissionJobMission : WorldMission
{
	[SerializeField]
	private string jobDispensorGuid;

	[SerializeField]
	private JobMission jobMissionPrefab;

	private JobDispensorBehaviour jobDispensor;

	protected override void OnStartMission()
	{
		base.OnStartMission();

		jobDispensor = UnitySingleton<JobDispensorManager>.Instance.FindJobDispensorByGUID(Guid.Parse(jobDispensorGuid));
		// If no dispenser matches, nothing is queued and this handler is never subscribed.
		if (jobDispensor)
		{
			jobDispensor.AddLocalNextJob(jobMissionPrefab);
			jobDispensor.onClientJobCompleted += OnClientJobCompleted;
		}
	}

	protected override void OnCompleteMission(bool bPreviousCompleted = false)
	{
		base.OnCompleteMission(bPreviousCompleted);

		if (jobDispensor)
		{
			jobDispensor.RemoveLocalNextJob(jobMissionPrefab);
			jobDispensor.onClientJobCompleted -= OnClientJobCompleted;
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (jobDispensor)
		{
			jobDispensor.onClientJobCompleted -= OnClientJobCompleted;
		}
	}

	private void OnClientJobCompleted(JobDispensorBehaviour jobDispensorBehaviour, JobMission jobMission, PlayerController playerController)
	{
		// Compares asset ids instead of references, so any completed job with the same asset id as
		// the prefab counts.
		if (jobMission && jobMissionPrefab && (jobMission.GetAssetId() == jobMissionPrefab.GetAssetId()))
		{
			CompleteMission();
		}
	}

	public override WorldMissionSaveData GetSaveData()
	{
		// Returns null: this mission has no save data.
		return null;
	}
}
