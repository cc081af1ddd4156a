/*
 * Plain money reward, sent as an amount to RewardManager on the server and applied to employment
 * money locally.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardMoney", menuName = "ScriptableObjects/Rewards/RewardMoney", order = 1)]
public class RewardMoneyData : RewardData, IRewardLocal
{
    [SerializeField]
    private int money = 100;
    
    /// <summary>
    /// Reward sends only the amount; no args are passed.
    /// </summary>
    public override void Reward(IList<PlayerController> playerControllers)
	{
        RewardInternal(playerControllers);
    }

	protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
	{
        UnitySingleton<RewardManager>.Instance?.ServerReward(playerControllers, RewardType.Money, money);
    }

    public int GetMoney()
    {
        return money;
    }

    /// <summary>
    /// Passes the configured amount to UpdateMoney when the controller has an employment component.
    /// It has no local-player check, unlike the other rewards.
    /// </summary>
    public void RewardLocal(PlayerController localPlayerController)
    {
        PlayerControllerEmployment playerControllerEmployment = localPlayerController.GetPlayerControllerEmployment();

        if (playerControllerEmployment)
        {
            playerControllerEmployment.UpdateMoney(GetMoney());
        }
    }

	/// <summary>
	/// Always false, so money can be granted any number of times.
	/// </summary>
	public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        return false;
    }
}
