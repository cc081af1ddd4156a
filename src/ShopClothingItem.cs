/*
 * One priced clothing piece listed in a shop catalog.
 */
using System;
using UnityEngine;

[Serializable]
public class ShopClothingItem
{
    public ClothingPiece clothingPiece = null;
    public int itemPrice = 0;
}
