using Rewired;
using UnityEngine;

/// <summary>
/// Base of a clothing piece's gadget, a component beside the ClothingPiece. It follows the piece:
/// put on and taken off a character, its custom mask (bits that the owner or the server set and
/// every peer receives), and whether customs are allowed. Each frame, while the piece is worn by a
/// local player's character, ClothingUpdate gets that player's input.
/// </summary>
public abstract class ClothingCustom : MonoBehaviour
{
    protected ClothingPiece clothingPiece;
    protected CharacterCustomize characterCustomize;
    protected PlayerController playerController;

    private PlayerCharacter playerCharacter;
    private bool bClothesReady;

    protected virtual void Awake()
    {
        clothingPiece = GetComponent<ClothingPiece>();
        if (clothingPiece)
        {
            clothingPiece.onClothesReady += OnClothesReady;
            clothingPiece.onClothesDestroy += OnClothesDestroy;
            clothingPiece.onCustomMaskUpdated += OnCustomMaskUpdated;
            clothingPiece.onClothingAllowedCustomChanged += OnClothingAllowedCustomChanged;
        }
    }

    protected virtual void OnDestroy()
    {
        if (clothingPiece)
        {
            clothingPiece.onClothesReady -= OnClothesReady;
            clothingPiece.onClothesDestroy -= OnClothesDestroy;
            clothingPiece.onCustomMaskUpdated -= OnCustomMaskUpdated;
            clothingPiece.onClothingAllowedCustomChanged -= OnClothingAllowedCustomChanged;
        }
    }

    protected virtual void Update()
    {
        if (!bClothesReady)
        {
            return;
        }

        // The character may get its controller after it put the clothes on.
        if (!playerController && playerCharacter)
        {
            playerController = playerCharacter.GetPlayerController();
        }

        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
        Player player = inputManager ? inputManager.GetRewiredPlayer() : null;
        if (player == null)
        {
            return;
        }

        PlayerControllerInteractor interactor = playerController.GetPlayerControllerInteractor();
        ClothingUpdate(player, inputManager.IsGameplayInputEnabled(), interactor && interactor.HasEnteredAction());
    }

    /// <summary>
    /// Called each frame with the wearing local player's input.
    /// </summary>
    protected abstract void ClothingUpdate(Player player, bool bInputEnabled, bool bInEnteredAction);

    /// <summary>
    /// Called on every peer when the custom mask changes.
    /// </summary>
    protected abstract void OnCustomMaskUpdated(byte customMask);

    /// <summary>
    /// The piece was put on a character. The wearer's controller, if any, is taken from it.
    /// </summary>
    protected virtual void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        this.characterCustomize = characterCustomize;
        playerCharacter = characterCustomize.GetComponent<PlayerCharacter>();
        playerController = playerCharacter ? playerCharacter.GetPlayerController() : null;
        bClothesReady = true;
    }

    /// <summary>
    /// The piece was taken off. The wearer is kept, so overrides can still reach its hints.
    /// </summary>
    protected virtual void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
    {
        bClothesReady = false;
    }

    protected virtual void OnClothingAllowedCustomChanged(bool bAllowedCustom)
    {
    }

    protected bool IsAllowedCustom()
    {
        return clothingPiece && clothingPiece.IsAllowedCustom();
    }

    protected bool GetCustomBit(int bit)
    {
        return clothingPiece && clothingPiece.GetCustomBit(bit);
    }

    /// <summary>
    /// Only the wearer's owner or the server can change a bit (see ClothingPiece.SetCustomBit).
    /// </summary>
    protected void SetCustomBit(int bit, bool bOn)
    {
        if (clothingPiece)
        {
            clothingPiece.SetCustomBit(bit, bOn);
        }
    }

    protected bool IsServer()
    {
        HawkNetworking.HawkNetworkObject networkObject = characterCustomize ? characterCustomize.GetNetworkObject() : null;
        return networkObject != null && networkObject.IsServer();
    }
}
