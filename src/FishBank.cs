/*
 * A bank that, besides normal deposit handling, turns a deposited caught fish into a display fish
 * in a fish pen.
 */
using System;
using UnityEngine;

public class FishBank : Bank
{
    [SerializeField]
    private string fishPenGuidStr;

    protected override void OnMoneyBagSuccessfullyDeposited(MoneyBag moneyBag)
    {
        base.OnMoneyBagSuccessfullyDeposited(moneyBag);

        // Only bags that carry a FishingFish spawn anything; the fish's area and catchable data
        // are passed on to the pen.
        FishingFish fishingFish = moneyBag.GetComponent<FishingFish>();
        if (fishingFish)
        {
            fishingFish.GetData(out FishAreaScriptableObject fishAreaScriptableObject, out FishCatchableScriptableObject fishCatchableScriptableObject);

            // A valid GUID string sends the fish to every FishPen registered under that GUID. An
            // empty or unparsable string falls back to a FishPen on this object or one of its
            // parents.
            if (!string.IsNullOrEmpty(fishPenGuidStr) && Guid.TryParse(fishPenGuidStr, out Guid guid))
            {
                var results = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guid);
                if (results != null)
                {
                    for (int i = 0; i < results.Count; i++)
                    {
                        FishPen fishPen = results[i].GetComponent<FishPen>();
                        if (fishPen)
                        {
                            fishPen.ServerSpawnFish(fishAreaScriptableObject, fishCatchableScriptableObject);
                        }
                    }
                }
            }
            else 
            {
                FishPen fishPen = GetComponentInParent<FishPen>();
                if (fishPen)
                {
                    fishPen.ServerSpawnFish(fishAreaScriptableObject, fishCatchableScriptableObject);
                }
            }
        }
    }
}
