using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A chicken. When it eats money it flourishes and clucks, and each local player close by is given
/// the fancy chicken pet (once; a player who has it gets nothing).
/// </summary>
public class Chicken : Animal
{
    [SerializeField, Tooltip("Local players within this distance get the fancy chicken pet")]
    private float rewardRadius = 10.0f;

    /// <summary>
    /// Called on every peer when this chicken has eaten the money.
    /// </summary>
    public void OnMoneyEaten(MoneyFood moneyFood)
    {
        Flourish_Internal();
        PlayAnimalSound();

        PersistentContentManager contentManager = UnitySingleton<PersistentContentManager>.Instance;
        StaticRewardData staticRewardData = contentManager ? contentManager.GetStaticRewardData() : null;
        IRewardLocal reward = staticRewardData ? staticRewardData.GetFancyChickenRewardPetData() : null;
        if (reward == null)
        {
            return;
        }

        List<PlayerController> localControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, rewardRadius, true);
        for (int i = 0; i < localControllers.Count; i++)
        {
            reward.RewardLocal(localControllers[i]);
        }
    }
}
