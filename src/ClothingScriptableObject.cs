/*
 * Holds four authored arrays of clothing (hats, tops, bottoms, outfits) and hands them to other
 * systems. Per-type getters return the arrays, GetClothingPieces picks one array by selection
 * type, and Unlock feeds each assigned piece to a player's unlocker. Register and Unregister add
 * or remove all four arrays in the ClothingManager singleton. bRegistered guards against
 * registering twice or unregistering when nothing is registered, so each Register must be followed
 * by one Unregister. OnValidate clears the flag, so inspector edits leave the asset unregistered.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Clothes", menuName = "ScriptableObjects/Data/Clothes", order = 1)]
public class ClothingScriptableObject : ScriptableObject
{
    #region Members
    /// <summary>
    /// Each array is tagged with the selection type it belongs to, and GetClothingPieces maps the
    /// same enum values back to these arrays.
    /// </summary>
    [SerializeField]
    [ClothingPieceMenu(ClothingSelectionType.Hat)]
    private ClothingHat[] clothingHats;
    [SerializeField]
    [ClothingPieceMenu(ClothingSelectionType.Top)]
    private ClothingTop[] clothingTops;
    [SerializeField]
    [ClothingPieceMenu(ClothingSelectionType.Bottom)]
    private ClothingBottom[] clothingBottoms;
    [SerializeField]
    [ClothingPieceMenu(ClothingSelectionType.Outfit)]
    private ClothingOutfit[] clothingOutfits;

    /// <summary>
    /// This field is not serialized; apart from the reset in OnValidate, only Register and
    /// Unregister change it.
    /// </summary>
    private bool bRegistered;
    #endregion

    #region Private Functions
    private void OnValidate() {
        bRegistered = false;
    }
    #endregion

    #region Public Functions
    public ClothingHat[] GetClothingHats()
    {
        return clothingHats;
    }

    public ClothingTop[] GetClothingTops()
    {
        return clothingTops;
    }

    public ClothingBottom[] GetClothingBottoms()
    {
        return clothingBottoms;
    }

    public ClothingOutfit[] GetClothingOutfits()
    {
        return clothingOutfits;
    }

    /// <summary>
    /// Returns the stored array itself, not a copy, viewed as ClothingPiece[] through array
    /// covariance, so storing a different piece subtype into it throws ArrayTypeMismatchException.
    /// Any selection type other than the four listed yields null.
    /// </summary>
    public ClothingPiece[] GetClothingPieces (ClothingSelectionType selectionType)
    {
        if (selectionType == ClothingSelectionType.Hat)
        {
            return GetClothingHats ();
        }
        else if (selectionType == ClothingSelectionType.Top)
        {
            return GetClothingTops ();
        }
        else if (selectionType == ClothingSelectionType.Bottom)
        {
            return GetClothingBottoms ();
        }
        else if (selectionType == ClothingSelectionType.Outfit)
        {
            return GetClothingOutfits ();
        }

        return null;
    }

    /// <summary>
    /// Entries are checked with Unity's object truthiness, so unassigned or destroyed slots are
    /// skipped, and a null array is skipped as a whole. Pieces are passed to the unlocker in the
    /// order hats, tops, bottoms, outfits.
    /// </summary>
    public void Unlock (PlayerControllerUnlocker unlocker)
    {
        if (clothingHats != null)
        {
            for (int i = 0; i < clothingHats.Length; i++)
            {
                if (clothingHats [i])
                {
                    unlocker.UnlockClothing (clothingHats [i]);
                }
            }
        }

        if (clothingTops != null)
        {
            for (int i = 0; i < clothingTops.Length; i++)
            {
                if (clothingTops [i])
                {
                    unlocker.UnlockClothing (clothingTops [i]);
                }
            }
        }

        if (clothingBottoms != null)
        {
            for (int i = 0; i < clothingBottoms.Length; i++)
            {
                if (clothingBottoms [i])
                {
                    unlocker.UnlockClothing (clothingBottoms [i]);
                }
            }
        }

        if (clothingOutfits != null)
        {
            for (int i = 0; i < clothingOutfits.Length; i++)
            {
                if (clothingOutfits [i])
                {
                    unlocker.UnlockClothing (clothingOutfits [i]);
                }
            }
        }
    }

    public void Register()
    {
        if (IsRegistered())
        {
            Debug.LogError("Already Registered!");
            return;
        }

        // If no manager instance exists, nothing is registered and bRegistered stays false, so a
        // later call can retry.
        ClothingManager clothingManager = ClothingManager.Instance;
        if (clothingManager)
        {
            clothingManager.Register(GetClothingHats());
            clothingManager.Register(GetClothingTops());
            clothingManager.Register(GetClothingBottoms());
            clothingManager.Register(GetClothingOutfits());

            bRegistered = true;
        }
    }

    public void Unregister()
    {
        if (!IsRegistered())
        {
            Debug.LogError("Not Registered!");
            return;
        }

        // Likewise, without a manager the flag stays true and the pieces still count as
        // registered.
        ClothingManager clothingManager = ClothingManager.Instance;
        if (clothingManager)
        {
            clothingManager.Unregister(GetClothingHats());
            clothingManager.Unregister(GetClothingTops());
            clothingManager.Unregister(GetClothingBottoms());
            clothingManager.Unregister(GetClothingOutfits());

            bRegistered = false;
        }
    }

    public bool IsRegistered()
    {
        return bRegistered;
    }

    #endregion
}
