/*
 * Lets a player claim a pet reward after the fuse puzzle is done. Entry is refused until the fuse
 * system reports complete with its animation finished, and while the reward is unassigned or
 * already unlocked for that player. Interacting grants the reward locally.
 */
using HawkNetworking;
using UnityEngine;

public class PuzzleOutletMonsterFuseActionInteract : ActionInteract
{
    [SerializeField] private PuzzleOutletMonsterFuseSystem fuseSystem;

    [SerializeField] private RewardPetData rewardPet;

    protected override void OnInteract(PlayerController playerController)
    {
        if (rewardPet)
        {
            rewardPet.RewardLocal(playerController);
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        if (!fuseSystem || !fuseSystem.IsComplete())
        {
            return false;
        }

        if (!rewardPet || rewardPet.IsRewardAlreadyUnlocked(playerController))
        {
            return false;
        }
        
        return true;
    }
}
