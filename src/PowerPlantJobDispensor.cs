/*
 * Dispenses a single power plant job, trimming the prefab array to one entry in the editor. It
 * allows one run at a time by blocking dispensing with itself as the handle until the job
 * finishes, and rewards clothes to the job's players on completion.
 */
using System;
using UnityEngine;

public class PowerPlantJobDispensor : JobDispensor<PowerPlantJobMission>
{
    [SerializeField]
    private RewardClothesData rewardClothesData;

    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        rewardClothesData?.Reward(job.GetControllersOnJob());
    }

    protected override void OnValidate()
    {
        base.OnValidate();

        if (jobMissionPrefabs != null)
        {
            if (jobMissionPrefabs.Length > 1)
            {
                Array.Resize(ref jobMissionPrefabs, 1);
            }
        }
    }

    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        SetServerAllowedDispenseJob(this, false);
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        SetServerAllowedDispenseJob(this, true);
    }
}
