using System;
using System.Collections.Generic;

/// <summary>
/// Every reward asset by its asset id, so a reward can be named over the network.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.CreateOnNewGameObject, false, "", false, true)]
public class RewardManagerDatabase : UnitySingleton<RewardManagerDatabase>
{
    private Dictionary<Guid, RewardData> registeredRewards = new Dictionary<Guid, RewardData>();

    public void Register(IList<RewardData> rewardDatas)
    {
        for (int i = 0; i < rewardDatas.Count; i++)
        {
            if (rewardDatas[i])
            {
                registeredRewards[rewardDatas[i].GetAssetid()] = rewardDatas[i];
            }
        }
    }

    public void Unregister(IList<RewardData> rewardDatas)
    {
        for (int i = 0; i < rewardDatas.Count; i++)
        {
            if (rewardDatas[i])
            {
                registeredRewards.Remove(rewardDatas[i].GetAssetid());
            }
        }
    }

    /// <summary>
    /// Null for an unknown id.
    /// </summary>
    public RewardData GetRewardData(Guid assetId)
    {
        registeredRewards.TryGetValue(assetId, out RewardData rewardData);
        return rewardData;
    }
}
