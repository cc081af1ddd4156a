/*
 * Plowing farm job: the ground is set up for a plow impactor, the flattened percentage is shown as
 * the amount plowed, and finishing pays a fixed money bag above the player.
 */
using UnityEngine;

public class FarmPlowingJobMission : FarmDisplacementJobMission
{
    [SerializeField]
    int money = 20;    
    
    protected override void OnFarmSetup(MeshGroundDisplacement groundDisplacement, bool bOnJob)
    {
        // bOnJob selects Specific ground permission; otherwise the ground permission is None.
        ApplyFarm(groundDisplacement, textureOverride, true, 0.1f, bOnJob ? MeshGroundAllowed.Specific : MeshGroundAllowed.None, MeshGroundImpactorType.Plow, true, 0.49f);
    }

    protected override void OnGroundPercentageUpdated(float raisedPercent, float flatternedPercent)
    {
        // The percentage is truncated, so 49.9 shows as 49.
        UpdatePercentage("Plowed", (int)flatternedPercent );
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

        // The money bag is paid only if the player has a transform to spawn it above.
        Transform t = playerController.GetPlayerTransform();
        if (t)
        {
            // Reward with a money bag.
            UnitySingleton<RewardManager>.Instance.ServerReward(playerController, RewardType.MoneyBag, money, t.position + Vector3.up * 5.0f, t.rotation);

        }

        
    }
}
