/*
 * Holds an ordered list of rewards for a counter and grants the first one a player still lacks.
 * When every reward is already unlocked or none applies, it pays moneyWhenNoReward instead.
 * Shuffle randomizes that order in place, which decides which reward is granted next.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "SpecialCounterRewardData", menuName = "ScriptableObjects/Data/SpecialCounterRewardData", order = 1)]
public class SpecialCounterRewardData : ScriptableObject
{
    [SerializeField]
    private RewardData[] rewards;
    [SerializeField]
    private int moneyWhenNoReward = 10;

    #region Public Functions
    public void Shuffle()
    {
        if (rewards != null && rewards.Length > 1)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                // Each position swaps with a random index over the full range, which may be
                // itself. Random.Range with int bounds excludes the upper bound, so random stays
                // within 0 to Length - 1.
                int random = Random.Range(0, rewards.Length);

                RewardData temp = rewards[i];
                RewardData temp2 = rewards[random];

                rewards [i] = temp2;
                rewards [random] = temp;
            }
        }
    }

    public void Unlock (PlayerController playerController)
    {
        if (rewards != null && rewards.Length > 0)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                RewardData reward = rewards[i];

                if (reward != null)
                {
                    // Only entries implementing IRewardLocal count. The first one not yet unlocked
                    // is granted and the method returns, so one call grants at most one reward.
                    IRewardLocal localReward = reward as IRewardLocal;
                    if (localReward != null && !localReward.IsRewardAlreadyUnlocked (playerController)) {
                        localReward.RewardLocal (playerController);
                        return;
                    }
                }
            }
        }

        // No reward was given, reward money instead
        PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment ();
        // Without an employment component, the player gets neither a reward nor money.
        if (playerControllerEmployment)
        {
            playerControllerEmployment.UpdateMoney (moneyWhenNoReward);
        }
    }
    #endregion
}
