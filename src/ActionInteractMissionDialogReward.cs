/*
 * Extends the camera dialog so that, after the dialog ends, a local player is given every local
 * reward listed. The interaction is offered only while at least one of those rewards is still
 * locked for that player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionInteractMissionDialogReward : ActionInteractMissionDialogCamera
{
    [SerializeField]
    private RewardData[] rewardDatas;

    /// <summary>
    /// Rewards are given after the camera has returned to the player. Only entries that are
    /// non-null and implement IRewardLocal count. A non-local player gets nothing here.
    /// </summary>
    protected override IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        yield return base.OnPostPlayedDialog(playerController);
        
        if(playerController.IsLocal())
        {
            for(int i =0; i < rewardDatas.Length; i ++)
            {
                if(rewardDatas[i])
                {
                    if(rewardDatas[i] is IRewardLocal rewardLocal)
                    {
                        rewardLocal.RewardLocal(playerController);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The base checks must pass first. After that it returns true if any IRewardLocal entry is
    /// still locked. For example, with two rewards where the first is unlocked and the second is
    /// not, the loop returns true on the second. It returns false for non-local players, when every
    /// reward is unlocked, or when no entry implements IRewardLocal.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if(!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }
        
        if(playerController.IsLocal())
        {
            for (int i = 0; i < rewardDatas.Length; i++)
            {
                if(rewardDatas[i])
                {
                    if (rewardDatas[i] is IRewardLocal rewardLocal)
                    {
                        if (!rewardLocal.IsRewardAlreadyUnlocked(playerController))
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }
}
