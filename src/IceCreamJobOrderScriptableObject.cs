/*
 * Asset describing a customer's ice cream order and checking a made ice cream against it. Sauce
 * and sprinkles apply to the whole order, while scoops are a list of up to three flavors. IsSame
 * first checks that every scoop carries the same toppings as the order, then matches scoop colors
 * regardless of their order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "IceCreamJobOrderData", menuName = "ScriptableObjects/Job/Ice Cream Job/IceCreamJobOrderData", order = 1)]
public class IceCreamJobOrderScriptableObject : ScriptableObject
{
    public IceCreamScriptableObject sauceData;
    public IceCreamScriptableObject sprinklesData;
    public IceCreamScriptableObject[] scoopData;

    /// <summary>
    /// When set, sprinkle color is not compared in IsSame; only the flag itself must match.
    /// </summary>
    public bool bHasRainbowSprinkles;

	/// <summary>
	/// Trims scoopData to three entries whenever the asset is edited; extra entries are dropped.
	/// </summary>
	private void OnValidate()
	{
        //fuck unity inspector
        if (scoopData.Length > 3)
        {
            Array.Resize(ref scoopData, 3);
        }
    }

	/// <summary>
	/// Returns true only if the counts match, each scoop's toppings equal the order's, and every
	/// order scoop color finds its own match among the scoops.
	/// </summary>
	public bool IsSame(IceCreamData[] iceCreamDatas)
    {
        if (scoopData.Length != iceCreamDatas.Length)
        {
            return false;
        }

        //same length so check if containts all
        List<IceCreamData> available = new List<IceCreamData>(iceCreamDatas);
        for (int i = 0; i < iceCreamDatas.Length; i++)
        {
			if (iceCreamDatas[i].bHasRainbowSprinkles != bHasRainbowSprinkles)
			{
				return false;
			}

			// Having sprinkles must equal whether sprinklesData is assigned, and the same holds
			// for sauce below.
			if (iceCreamDatas[i].bHasSprinkles != sprinklesData)
            {
                return false;
            }

            if (iceCreamDatas[i].bHasSauce != sauceData)
            {
                return false;
            }

            if (sprinklesData && !bHasRainbowSprinkles)
            {
                if (!HawkMathUtils.ColorCompareEst(iceCreamDatas[i].customSprinklesColor, sprinklesData.GetColor()))
                {
                    return false;
                }
            }

            if (sauceData)
            {
                if (!HawkMathUtils.ColorCompareEst(iceCreamDatas[i].iceCreamSauceColor, sauceData.GetColor()))
                {
                    return false;
                }
            }
        }

        //do per scoop check after
        for (int i = 0; i < scoopData.Length; i++)
        {
            bool bScoopFound = false;
            for (int j = available.Count - 1; j >= 0; j--)
            {
                // A null order entry never matches any scoop, so an order with an empty slot
                // always fails.
                if (scoopData[i])
                {
                    if (HawkMathUtils.ColorCompareEst(available[j].iceCreamColor, scoopData[i].GetColor()))
                    {
                        available.RemoveAt(j);
                        bScoopFound = true;
                        break;
                    }
                }
            }

            if (!bScoopFound)
            {
                return false;
            }
        }
        
        return true;
    }

}
