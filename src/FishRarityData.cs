/*
 * Inspector-editable pairing of a fish rarity with its UI colors.
 */
using System;
using UnityEngine;

[Serializable]
public class FishRarityData
{
    public FishCatchableRarity catchableRarity;
    public Color backgroundUIColor;
    public Color forgroundUIColor;
}
