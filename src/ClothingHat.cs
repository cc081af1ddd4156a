/*
 * Clothing piece that reports the Hat slot; all other behaviour comes from ClothingPiece.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ClothingHat : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Hat;
    }
}
