/*
 * Dispenses pizza delivery jobs from the shuffled base queue and rewards clothes to the players of
 * a completed job. During a fixed time-of-day window it hands out a special delivery job instead.
 */
using HawkNetworking;
using UnityEngine;

public class PizzaShopJobDispensor : JobDispensor<PizzaDeliveryJobMission>
{
    [SerializeField]
    private RewardClothesData rewardClothesData;

    [SerializeField]
    private PizzaDeliveryJobMission ufoDeliveryJobMission;

    private bool bUFOJobIsActive;

    /// <summary>
    /// When the day-night clock reads between 270 and 280 inclusive and no such job is running,
    /// returns ufoDeliveryJobMission without popping the base queue, so the regular order is left
    /// untouched.
    /// </summary>
    protected override PizzaDeliveryJobMission GetNextAvaliableJobPrefab(bool bPop = true)
    {
        var dayNight = DayNightCycle.Instance;
        if(dayNight)
        {
            float timeOfDay = dayNight.GetTimeOfDay();
            if(timeOfDay >= 270.0f && timeOfDay <= 280.0f && !bUFOJobIsActive)
            {
                return ufoDeliveryJobMission;
            }
        }

        return base.GetNextAvaliableJobPrefab(bPop);
    }

    public override void OnServerJobStarted(JobMission job)
    {
        base.OnServerJobStarted(job);

        // Matched by asset ID rather than by reference. The flag stops a second special job from
        // being handed out until OnServerJobFinished clears it.
        if (ufoDeliveryJobMission && job.GetAssetId() == ufoDeliveryJobMission.GetAssetId())
        {
            bUFOJobIsActive = true;
        }
    }

    public override void OnServerJobCompleted(JobMission job)
    {
        base.OnServerJobCompleted(job);

        rewardClothesData?.Reward(job.GetControllersOnJob());
    }

    public override void OnServerJobFinished(JobMission job)
    {
        base.OnServerJobFinished(job);

        if (ufoDeliveryJobMission && job.GetAssetId() == ufoDeliveryJobMission.GetAssetId())
        {
            bUFOJobIsActive = false;
        }
    }
}
