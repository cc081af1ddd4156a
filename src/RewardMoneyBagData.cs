/*
 * Money bag reward that spawns a bag per player through RewardManager, with the amount added to
 * the arguments.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardMoneyBag", menuName = "ScriptableObjects/Rewards/RewardMoneyBag", order = 1)]
public class RewardMoneyBagData : RewardData, IRewardLocal
{
    public int money = 100;

    /// <summary>
    /// Gives each player their own bag two units above their transform. Players or transforms that
    /// are null are skipped.
    /// </summary>
    public override void Reward(IList<PlayerController> playerControllers)
	{
        foreach (var playerController in playerControllers)
        {
            if (playerController)
            {
                Transform playerTransform = playerController.GetPlayerTransform();
                if (playerTransform)
                {
                    Reward(new PlayerController[] { playerController }, playerTransform.position + Vector3.up * 2f);
                }
            }
        }
    }

    /// <summary>
    /// A missing rotation defaults to Quaternion.identity, so RewardInternal always receives a
    /// position and a rotation.
    /// </summary>
    public void Reward(IList<PlayerController> playerControllers, Vector3 position, Quaternion? rotation = null)
	{
        if (rotation.HasValue)
        {
            RewardInternal(playerControllers, position, rotation.Value);
        }
        else
        {
            RewardInternal(playerControllers, position, Quaternion.identity);
        }
    }

    /// <summary>
    /// The client asks the manager to grant the reward instead of granting it itself.
    /// </summary>
    public void RewardLocal(PlayerController localPlayerController)
    {
        UnitySingleton<RewardManager>.Instance?.ClientRequestReward(localPlayerController, this);
    }

	/// <summary>
	/// Puts money in front of the caller's args. For example, with money 100 and args {pos, rot},
	/// the manager gets {100, pos, rot}.
	/// </summary>
	protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
	{
        object[] newArgs = new object[args.Length + 1];
        newArgs[0] = money;
        for (int i = 0; i < args.Length; i++)
        {
            newArgs[i + 1] = args[i];
        }
        UnitySingleton<RewardManager>.Instance?.ServerReward(playerControllers, RewardType.MoneyBag, newArgs);
	}

    /// <summary>
    /// Always false, so the bag can be granted again and again.
    /// </summary>
    public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        return false;
    }
}
