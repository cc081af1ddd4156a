/*
 * Asset holding the rarity-to-colors table, looked up by rarity with a linear scan.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "FishRarityDataScriptableObject", menuName = "ScriptableObjects/Job/Fishing/FishRarityDataScriptableObject", order = 1)]
public class FishRarityDataScriptableObject : ScriptableObject
{
    [SerializeField] private FishRarityData[] fishRarityDatas;

    /// <summary>
    /// Returns the first entry whose rarity matches, so a duplicate rarity later in the array is
    /// never reached; returns null when nothing matches or the array is unset.
    /// </summary>
    public FishRarityData GetFishRarityData(FishCatchableRarity catchableRarity)
    {
        if (fishRarityDatas != null)
        {
            for (int i = 0; i < fishRarityDatas.Length; i++)
            {
                if (fishRarityDatas[i].catchableRarity == catchableRarity)
                {
                    return fishRarityDatas[i];
                }
            }
        }

        return null;
    }
}
