/*
 * Vehicle reward following the same server-then-local flow as the pet reward, but for one vehicle.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardVehicle", menuName = "ScriptableObjects/Rewards/RewardVehicle", order = 1)]
public class RewardVehicleData : RewardData, IRewardLocal
{
    [SerializeField]
    private Sprite unlockSprite = null;
    [SerializeField]
    private PlayerVehicle vehicle = null;
    [SerializeField]
    private string text = null;

    /// <summary>
    /// Sends the reward to the server-side manager.
    /// </summary>
    public override void Reward(IList<PlayerController> playerControllers)
    {
        RewardInternal(playerControllers);
    }

    public void RewardLocal(PlayerController playerController)
    {
        // A null or non-local controller does nothing.
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();

        if (playerControllerUnlocker)
        {
            // An owned vehicle skips both the prompt and the unlock.
            if (IsRewardAlreadyUnlocked(playerController))
            {
                return;
            }
            // The prompt is shown before the unlock call.
            playerControllerUnlocker.PromptUnlock(unlockSprite, text);
            playerControllerUnlocker.UnlockVehicle(vehicle);
        }
    }

    protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
    {
        // Nothing happens if no RewardManager instance exists; extra args are ignored.
        UnitySingleton<RewardManager>.Instance?.ServerReward(playerControllers, RewardType.Vehicle, this);
    }

    /// <summary>
    /// False for a null or non-local controller. True when the unlocker is missing or already holds
    /// the vehicle.
    /// </summary>
    public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        if (!localPlayerController || !localPlayerController.IsLocal())
        {
            return false;
        }

        PlayerControllerUnlocker playerControllerUnlocker = localPlayerController.GetPlayerControllerUnlocker();

        return !playerControllerUnlocker || playerControllerUnlocker.IsVehicleUnlocked(vehicle);
    }
}
