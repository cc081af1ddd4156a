/*
 * Central asset pointing at the reward data used for counters, present collections and pet
 * rewards, with a getter for each. Present rewards are chosen by scene; only WobblyIsland has
 * them, and other scenes get null. On Awake the snowman rewards are shuffled, so their grant order
 * changes each time this asset is loaded, while the candy cane rewards keep the order they were
 * authored in.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "StaticRewardData", menuName = "ScriptableObjects/Data/StaticRewardData", order = 1)]
public class StaticRewardData : ScriptableObject
{
    [SerializeField]
    private SpecialCounterRewardData snowmanCounterRewardData;
    [SerializeField]
    private SpecialCounterRewardData candyCanesCounterRewardData;

    [SerializeField]
    private RewardClothesData allPresents_WobblyIslandReward;
    [SerializeField]
    private RewardClothesData halfPresents_WobblyIslandReward;
    [SerializeField]
    private RewardPetData toxicWasteMonsterPetReward;
    [SerializeField]
    private RewardPetData fancyChickenPetReward;

    private void Awake()
    {
        if (snowmanCounterRewardData)
        {
            snowmanCounterRewardData.Shuffle();
        }
    }

    #region Public Functions
    /// <summary>
    /// Returns the clothes reward through the IRewardLocal interface, which RewardClothesData must
    /// implement for this to compile; null means the scene has no reward.
    /// </summary>
    public IRewardLocal GetAllPresentsReward(LoadScene loadScene)
    {
        if (loadScene == LoadScene.WobblyIsland)
        {
            return allPresents_WobblyIslandReward;
        }

        return null;
    }

    /// <summary>
    /// Follows the same scene rule as GetAllPresentsReward: WobblyIsland gets its half-presents
    /// reward, and every other scene gets null.
    /// </summary>
    public IRewardLocal GetHalfPresentsReward(LoadScene loadScene)
    {
        if (loadScene == LoadScene.WobblyIsland)
        {
            return halfPresents_WobblyIslandReward;
        }

        return null;
    }

    public SpecialCounterRewardData GetSnowmanCounterRewardData()
    {
        return snowmanCounterRewardData;
    }

    public SpecialCounterRewardData GetCandyCanesCounterRewardData()
    {
        return candyCanesCounterRewardData;
    }

    public RewardPetData GetToxicWasteMonsterPetRewardData()
    {
        return toxicWasteMonsterPetReward;
    }

    public RewardPetData GetFancyChickenRewardPetData()
    {
        return fancyChickenPetReward;
    }

    #endregion
}
