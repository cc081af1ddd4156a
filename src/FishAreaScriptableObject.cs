/*
 * A fishing area asset that holds a list of catchable assets and hands one out at random by
 * rarity. GetRandomFishCatchable walks the rarity enum, rolls once per rarity against the fixed
 * RarityPercent table, and on the first success calls GetRandomFishCatchable_Internal. That method
 * builds the fishSorted rarity-to-list cache from the serialized array on first use and then picks
 * uniformly within the chosen rarity. The index lookups and the sorted listing read the serialized
 * array directly, and the area colour is derived from its unique id.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using HawkNetworking;

[ExecuteAlways]
[ExecuteInEditMode]
[CreateAssetMenu(fileName = "FishAreaScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishAreaScriptableObject", order = 1)]
public class FishAreaScriptableObject : ScriptableObject
{
    /// <summary>
    /// These are independent per-rarity rolls, not weights that sum to one, so an earlier rarity
    /// gets the first chance. For example, with 0.3 followed by 0.7, the second rarity is only
    /// reached 70% of the time and wins 0.7 × 0.7 = 0.49 overall.
    /// </summary>
    private static Dictionary<FishCatchableRarity, float> RarityPercent = new Dictionary<FishCatchableRarity, float>()
    {
        { FishCatchableRarity.Junk, 0.3f },
        { FishCatchableRarity.Common, 0.7f },
        { FishCatchableRarity.Uncommon, 0.5f },
        { FishCatchableRarity.Rare, 0.3f },
        { FishCatchableRarity.Special, 0.5f },
    };

    public FishCatchableScriptableObject GetRandomFishCatchable()
    {
        // Enum.GetValues returns the values sorted by their underlying number, so the rolls follow
        // the enum's numeric order rather than the table's order.
        foreach(FishCatchableRarity rarity in Enum.GetValues(typeof(FishCatchableRarity)))
        {
            // Validata
            float rarityPercentage;
            // A rarity missing from the table is logged and skipped, and it never produces a
            // catch.
            if (RarityPercent.TryGetValue(rarity, out rarityPercentage))
            {
                // Get result
                if (rarityPercentage == 0.0f)
                {
                    // A zero chance skips the roll entirely, so no random number is consumed for
                    // it.
                    continue;
                }

                // Random.value lies in [0, 1] inclusive, and the test is >=, so a chance of 1.0
                // always passes.
                float rand = UnityEngine.Random.value;
                if (rarityPercentage >= rand)
                {
                    FishCatchableScriptableObject randomFishCatchable = GetRandomFishCatchable_Internal(rarity);
                    // If the area has nothing of the rolled rarity, the loop moves on to the next
                    // rarity instead of returning null.
                    if (!randomFishCatchable)
                    {
                        continue;
                    }

                    return randomFishCatchable;
                }
            }
            else
            {
                Debug.LogError(rarity.ToString() + " doesn't have a RarityPercent");
            }
        }
        // Returns null when every roll fails or when every rarity that passed has no entries.
        return null;
    }

    private FishCatchableScriptableObject GetRandomFishCatchable_Internal(FishCatchableRarity rarity)
    {
        // Builds the cache only on the first call. After that it is reused for the life of this
        // instance, so later edits to fishCatchables are not picked up.
        GenerateFishSorted();

        List<FishCatchableScriptableObject> fishInRarity;
        if (fishSorted.TryGetValue(rarity, out fishInRarity))
        {
            // The upper bound is exclusive, and every cached list starts with one element, so the
            // index is always valid.
            int rand = UnityEngine.Random.Range(0, fishInRarity.Count);
            return fishInRarity[rand];
        }

        return null;
    }


    public int GetFishCatchableIndex(FishCatchableScriptableObject fishCatchable)
    {
        // Returns -1 when the asset is absent. GetFishCatchableByIndex turns that index back into
        // the same asset.
        return Array.IndexOf(fishCatchables, fishCatchable);
    }

    public FishCatchableScriptableObject GetFishCatchableByIndex(int index)
    {
        // A negative, out-of-range or null-array case returns null instead of throwing.
        if (fishCatchables != null && index >= 0 && fishCatchables.Length > index)
        {
            return fishCatchables[index];
        }

        return null;
    }

    /// <summary>
    /// Groups entries by rarity in enum order and keeps array order within each group. Null
    /// entries, ignored rarities and, when bOnlyFishes is set, non-fish entries are dropped. With
    /// no ignores given, params supplies an empty array and nothing is skipped.
    /// </summary>
    public FishCatchableScriptableObject[] GetSortedCatchables(bool bOnlyFishes = false, params FishCatchableRarity[] ignores)
    {
        // Sorted it
        System.Array values = Enum.GetValues(typeof(FishCatchableRarity));
        List<FishCatchableScriptableObject> sorted = new List<FishCatchableScriptableObject>();

        // Only check fishes, chest drops could have same assets, so that's why we need this
        foreach (FishCatchableRarity rarity in values)
        {
            if(Array.IndexOf(ignores, rarity) == -1)
            {
                for (int i = 0; i < fishCatchables.Length; i++)
                {
                    if (fishCatchables[i] && (!bOnlyFishes || fishCatchables[i].IsAFish()))
                    {
                        if (fishCatchables[i].GetRarity() == rarity)
                        {
                            sorted.Add(fishCatchables[i]);
                        }
                    }
                }
            }
        }

        return sorted.ToArray();
    }

    public FishCatchableScriptableObject[] GetAllCatchables()
    {
        return fishCatchables;
    }

    public string GetTitleText() { return titleText; }
    public uint GetUniqueID() { return uniqueid; }
    /// <summary>
    /// Recomputed on every call from the id, independent of the uniqueColor field.
    /// </summary>
    public Color GetUniqueColor() { return HawkMathUtils.UniqueIDToColor(GetUniqueID()); }
    public Sprite GetAreaIcon() { return areaIcon; }
    public bool ShouldDisplayInFishingBook() { return bDisplayInFishingBook; }

    // Private
    [SerializeField] private string titleText;
    [SerializeField] private Sprite areaIcon;
    /// <summary>
    /// Read-only inspector copy of the id's colour, filled in Awake.
    /// </summary>
    [SerializeField, HawkReadOnly] private Color uniqueColor;
    [SerializeField, HawkReadOnly] private uint uniqueid;
    [SerializeField] private bool bDisplayInFishingBook = true;
    [SerializeField] private FishCatchableScriptableObject[] fishCatchables;

    // Data
    private Dictionary<FishCatchableRarity, List<FishCatchableScriptableObject>> fishSorted;
    
    private void Awake()
    {
        uniqueColor = HawkMathUtils.UniqueIDToColor(uniqueid);
    }

    // We want to lazy evaluate the data
    private void GenerateFishSorted()
    {
        // Check if we have the data
        if (fishSorted != null)
        {
            return;
        }

        // Null entries are skipped, and a rarity gets a key only once it has at least one entry,
        // so no cached list is empty.
        fishSorted = new Dictionary<FishCatchableRarity, List<FishCatchableScriptableObject>>();
        if (fishCatchables != null)
        {
            for (int i = 0; i < fishCatchables.Length; ++i)
            {
                FishCatchableScriptableObject fishCatchable = fishCatchables[i];
                if (fishCatchable)
                {
                    FishCatchableRarity catchableRarity = fishCatchable.GetRarity();

                    // Check if we have this rarity in our data
                    List<FishCatchableScriptableObject> fishData;
                    if (fishSorted.TryGetValue(catchableRarity, out fishData))
                    {
                        fishData.Add(fishCatchable);
                    }
                    else
                    {
                        List<FishCatchableScriptableObject> data = new List<FishCatchableScriptableObject>();
                        data.Add(fishCatchable);
                        fishSorted.Add(catchableRarity, data);
                    }
                }
            }
        }
    }
}
