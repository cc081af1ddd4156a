/*
 * Pet reward following the same server-then-local flow as the clothing reward, but for a single
 * pet.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardPet", menuName = "ScriptableObjects/Rewards/RewardPet", order = 1)]
public class RewardPetData : RewardData, IRewardLocal
{
    [SerializeField]
    private Pet pet = null;

    [SerializeField]
    private Sprite unlockSprite = null;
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
            // An owned pet skips both the prompt and the unlock.
            if (IsRewardAlreadyUnlocked(playerController))
            {
                return;
            }
            playerControllerUnlocker.PromptUnlock(unlockSprite, text);
            playerControllerUnlocker.UnlockPet(pet);
        }
    }

	protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
    {
        // Nothing happens if no RewardManager instance exists; extra args are ignored.
        UnitySingleton<RewardManager>.Instance?.ServerReward(playerControllers, RewardType.Pet, this);
    }

	/// <summary>
	/// False for a null or non-local controller. Otherwise it counts as unlocked when the
	/// controller has no unlocker, so RewardLocal then does nothing.
	/// </summary>
	public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        if (!localPlayerController || !localPlayerController.IsLocal())
        {
            return false;
        }

        PlayerControllerUnlocker playerControllerUnlocker = localPlayerController.GetPlayerControllerUnlocker();

        return !playerControllerUnlocker || playerControllerUnlocker.IsPetUnlocked(pet);
    }
}
