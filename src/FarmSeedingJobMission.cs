/*
 * Seeding farm job: the same flow as plowing, except the ground is set up for a Seed impactor with
 * false in the flag that plowing sets to true, and progress is shown as the amount seeded.
 */
using UnityEngine;

public class FarmSeedingJobMission : FarmDisplacementJobMission
{
    [SerializeField]
    int money = 20;   
    
    protected override void OnFarmSetup(MeshGroundDisplacement groundDisplacement, bool bOnJob)
    {
        // bOnJob selects Specific ground permission; otherwise the ground permission is None.
        ApplyFarm(groundDisplacement, textureOverride, true, 0.1f, bOnJob ? MeshGroundAllowed.Specific : MeshGroundAllowed.None, MeshGroundImpactorType.Seed, false, 0.49f);
    }

    protected override void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {
        // The percentage is truncated, so 49.9 shows as 49.
        UpdatePercentage("Seeded", (int)flatternedPercent);
    }

    protected override void OnClientJobStarted(PlayerController controller, ulong jobStartedTimeStep)
    {
        base.OnClientJobStarted(controller, jobStartedTimeStep);
        // Shows 0 as soon as the job starts, before any ground update arrives.
        OnGroundPercentageUpdated(0.0f, 0.0f);
    }

    public override void ServerJobCompleted(PlayerController playerController)
    {
        base.ServerJobCompleted(playerController);

        Transform t = playerController.GetPlayerTransform();
        if (t)
        {
            // Reward with a money bag.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, money, t.position + Vector3.up * 5.0f, t.rotation);

        }


    }
}
