/*
 * Grants local rewards to the interacting player, and offers the interaction only while at least
 * one of its local rewards is still locked for that player. Editor validation keeps the array
 * limited to local rewards and empty slots.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActionInteractLocalReward : ActionInteract
{
    [SerializeField]
    private RewardData[] rewardDatas;

    protected override void OnInteract(PlayerController playerController)
    {
        for (int i = 0; i < rewardDatas.Length; i++)
        {
            if (!rewardDatas[i])
                continue;

            if (rewardDatas[i] is IRewardLocal rewardLocal)
            {
                rewardLocal.RewardLocal(playerController);
            }
        }
    }

    /// <summary>
    /// Returns true at the first local reward the player has not unlocked. An empty array, or one
    /// holding only null or already unlocked entries, returns false.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
            return false;

        //Only checks if there is reward to unlock
        for (int i = 0; i < rewardDatas.Length; i++)
        {
            if (!rewardDatas[i])
                continue;

            if(rewardDatas[i] is IRewardLocal rewardLocal)
            {
                if (!rewardLocal.IsRewardAlreadyUnlocked(playerController))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rebuilds the array, keeping null slots so that empty inspector entries survive, and drops
    /// with an error log any reward that is not local.
    /// </summary>
    private void OnValidate()
    {
        List<RewardData> rewards = new List<RewardData>();

        for (int i = 0; i < rewardDatas.Length; i++)
        {
            if(!rewardDatas[i])
            {
                rewards.Add(null);
            }
            else if(rewardDatas[i] is IRewardLocal)
            {
                rewards.Add(rewardDatas[i]);
            }
            else
            {
                Debug.LogError($"{rewardDatas[i].name} isn't a local reward");
            }
        }

        rewardDatas = rewards.ToArray();
    }
}
