/*
 * Holds the clothing pieces a player owns, in one HawkMessageList of ClothingPieceData for each of
 * hats, tops, bottoms and outfits. After a load, PostLoad recreates any list that is null and then
 * strips pieces whose GUID is empty. IsValid checks the same rule without changing anything, and
 * fails on the first empty GUID it finds in any list. GetUnlockedClothingData maps a
 * ClothingSelectionType to its list and returns the live list, so a caller that edits the result
 * edits the saved wardrobe.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;

[Serializable]
public class PlayerWardrobeData : ISaveGame
{
    public void Default()
    {
    }

    public void PreSave()
    {
    }

    public void PostLoad()
    {
        if (WardrobeHats == null)
        {
            WardrobeHats = new HawkMessageList<ClothingPieceData>();
        }
        if (WardrobeTops == null)
        {
            WardrobeTops = new HawkMessageList<ClothingPieceData>();
        }
        if (WardrobeBottoms == null)
        {
            WardrobeBottoms = new HawkMessageList<ClothingPieceData>();
        }
        if (WardrobeOutfits == null)
        {
            WardrobeOutfits = new HawkMessageList<ClothingPieceData>();
        }

        // The null checks must come first, because RemoveAll on a null list would throw.
        RemoveInvalidClothes(WardrobeHats);
        RemoveInvalidClothes(WardrobeTops);
        RemoveInvalidClothes(WardrobeBottoms);
        RemoveInvalidClothes(WardrobeOutfits);
    }

    public HawkMessageList<ClothingPieceData> WardrobeHats = new HawkMessageList<ClothingPieceData>();

    public HawkMessageList<ClothingPieceData> WardrobeTops = new HawkMessageList<ClothingPieceData>();

    public HawkMessageList<ClothingPieceData> WardrobeBottoms = new HawkMessageList<ClothingPieceData>();

    public HawkMessageList<ClothingPieceData> WardrobeOutfits = new HawkMessageList<ClothingPieceData>();

    public List<ClothingPieceData> GetUnlockedClothingData(ClothingSelectionType type)
    {
        switch (type)
        {
            case ClothingSelectionType.Hat:
                return WardrobeHats;
            case ClothingSelectionType.Top:
                return WardrobeTops;
            case ClothingSelectionType.Bottom:
                return WardrobeBottoms;
            case ClothingSelectionType.Outfit:
                return WardrobeOutfits;
        }
        // Returns null for any selection type other than the four handled, so callers must check
        // for null.
        return null;
    }

    private void RemoveInvalidClothes(List<ClothingPieceData> clothingPieces)
    {
        clothingPieces.RemoveAll(x => !x.IsValid());
    }

    /// <summary>
    /// Returns false at the first piece with an empty GUID. An empty list counts as valid.
    /// </summary>
    private bool IsValid(List<ClothingPieceData> clothingPieces)
    {
        foreach (ClothingPieceData clothingPiece in clothingPieces)
        {
            if (!clothingPiece.IsValid())
            {
                return false;
            }
        }
        return true;
    }

    public bool IsValid()
    {
        if (!IsValid(WardrobeHats))
        {
            return false;
        }

        if (!IsValid(WardrobeTops))
        {
            return false;
        }

        if (!IsValid(WardrobeBottoms))
        {
            return false;
        }

        if (!IsValid(WardrobeOutfits))
        {
            return false;
        }

        return true;
    }
}
