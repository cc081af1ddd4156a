/*
 * Clothing reward that sends the reward through RewardManager and unlocks the pieces on the local
 * player.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "RewardClothes", menuName = "ScriptableObjects/Rewards/RewardClothes", order = 1)]
public class RewardClothesData : RewardData, IRewardLocal
{
    [SerializeField]
    private Sprite unlockSprite = null;
    [SerializeField]
    [ClothingPieceMenu(ClothingSelectionType.Hat, ClothingSelectionType.Top, ClothingSelectionType.Bottom)]
    private ClothingPiece[] clothingPieces = null;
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
        // Only the local player's own controller may unlock, and a null controller does nothing.
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();

        if (playerControllerUnlocker)
        {
            // If every piece is already owned, no prompt is shown.
            if (IsRewardAlreadyUnlocked(playerController))
            {
                return;
            }
            // Shows the prompt once and then unlocks each piece in the array.
            playerControllerUnlocker.PromptUnlock(unlockSprite, text);
            foreach (var clothingPiece in clothingPieces)
            {
                playerControllerUnlocker.UnlockClothing(clothingPiece);
            }
        }
    }

	protected override void RewardInternal(IList<PlayerController> playerControllers, params object[] args)
    {
        // Nothing happens if no RewardManager instance exists. Extra args are ignored, and this
        // asset is passed as the payload.
        UnitySingleton<RewardManager>.Instance?.ServerReward(playerControllers, RewardType.Clothes, this);
    }

	/// <summary>
	/// Returns false for a null or non-local controller. Returns true when there is no unlocker or
	/// the array is empty, and false as soon as any piece is still locked.
	/// </summary>
	public bool IsRewardAlreadyUnlocked(PlayerController localPlayerController)
    {
        if (!localPlayerController || !localPlayerController.IsLocal())
        {
            return false;
        }

        PlayerControllerUnlocker playerControllerUnlocker = localPlayerController.GetPlayerControllerUnlocker();

        if (playerControllerUnlocker)
        {
            foreach (var clothingPiece in clothingPieces)
            {
                if (!playerControllerUnlocker.IsClothingUnlocked(clothingPiece))
                {
                    return false;
                }
            }
        }

        return true;
    }
}
