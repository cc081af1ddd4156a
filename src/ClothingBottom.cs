/*
 * Clothing piece that reports the Bottom slot; all other behaviour comes from ClothingPiece.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class ClothingBottom : ClothingPiece
{
    public override ClothingSelectionType GetClothingSelectionType()
    {
        return ClothingSelectionType.Bottom;
    }
}
