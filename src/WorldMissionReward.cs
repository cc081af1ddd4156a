/*
 * Gives rewards to local players when the mission completes. rewardDatas is given on every
 * completion, and rewardDatasOnlyOnce only when the mission had not been completed before.
 */
using UnityEngine;

public class WorldMissionReward : WorldMissionComponent
{
    [SerializeField] private RewardData[] rewardDatas;
    [SerializeField] private RewardData[] rewardDatasOnlyOnce;

    protected override void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        base.OnMissionCompleted(worldMission, bPreviousCompleted);

        Reward(rewardDatas);

        if (!bPreviousCompleted)
        {
            Reward(rewardDatasOnlyOnce);
        }
    }

    private void Reward(RewardData[] rewards)
    {
        if (rewards != null)
        {
            System.Collections.Generic.List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            for (int i = 0; i < playerControllers.Count; i++)
            {
                if (playerControllers[i].IsLocal())
                {
                    for (int j = 0; j < rewards.Length; j++)
                    {
                        // Only rewards implementing IRewardLocal are given; others in the array
                        // are skipped. Each local player gets every reward, so two local players
                        // and three rewards make six calls.
                        IRewardLocal rewardLocal = rewards[j] as IRewardLocal;
                        if (rewardLocal != null)
                        {
                            rewardLocal.RewardLocal(playerControllers[i]);
                        }
                    }
                }
            }
        }
    }
}
