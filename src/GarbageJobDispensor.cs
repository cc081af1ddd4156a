/*
 * After base completion handling, gives the configured clothes reward, when one is assigned, to
 * the job's controllers.
 */
using UnityEngine;

public class GarbageJobDispensor : JobDispensor<GarbageJobMission>
{
    [SerializeField]
    private RewardClothesData rewardClothesData;

    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);
        rewardClothesData?.Reward(job.GetControllersOnJob());
    }
}
