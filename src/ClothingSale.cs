/*
 * Pairs a clothing piece with its integer cost, and is serializable so Unity can store it inside
 * components and assets.
 */
using System;

[Serializable]
public struct ClothingSale
{
    public ClothingPiece clothingPiece;
    public int itemCost;
}
