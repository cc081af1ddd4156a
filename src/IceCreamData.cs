/*
 * Carries a scoop's look as a network message. Serialize writes the six fields in a fixed order,
 * and Deserialize reads them back in that same order, so the two methods must always change
 * together.
 */
using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// What one ice cream scoop looks like: its flavour colour and its toppings.
/// </summary>
[Serializable]
public struct IceCreamData : IHawkMessage
{
    public Color iceCreamColor;

    public bool bHasSprinkles;
    public bool bHasRainbowSprinkles;
    public Color customSprinklesColor;

    public bool bHasSauce;
    public Color iceCreamSauceColor;

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(iceCreamColor);
        writer.Write(bHasSprinkles);
        writer.Write(bHasRainbowSprinkles);
        writer.Write(customSprinklesColor);
        writer.Write(bHasSauce);
        writer.Write(iceCreamSauceColor);
    }

    /// <summary>
    /// Each read must match the write at the same position; a field added to only one method shifts
    /// every later read.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        iceCreamColor = reader.ReadColor();
        bHasSprinkles = reader.ReadBoolean();
        bHasRainbowSprinkles = reader.ReadBoolean();
        customSprinklesColor = reader.ReadColor();
        bHasSauce = reader.ReadBoolean();
        iceCreamSauceColor = reader.ReadColor();
    }
}
