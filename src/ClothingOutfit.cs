/*
 * Clothing piece that reports the Outfit slot; all other behaviour comes from ClothingPiece.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ClothingOutfit : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Outfit;
    }
}
