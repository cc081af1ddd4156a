using System;
using UnityEngine;

/// <summary>
/// A clothing piece that a mission puts on a character, in the piece's own slot. With no piece set
/// the character keeps what it wears.
/// </summary>
[Serializable]
public class CharacterSetClothesData
{
    [SerializeField] private ClothingPiece clothingPiece;

    public void ApplyClothing(CharacterCustomize characterCustomize)
    {
        if (!clothingPiece || !characterCustomize)
        {
            return;
        }

        characterCustomize.SetClothingPiece(clothingPiece.GetClothingSelectionType(), clothingPiece);
    }
}
