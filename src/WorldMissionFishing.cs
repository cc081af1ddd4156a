/*
 * Tracks how many of each fish, keyed by asset id, have been caught, and rewards local players
 * once every fish in every fishing area has been caught. MissionFishingData keeps a serialized
 * list and a lookup dictionary that share the same entry objects. IncrementCaughtCount updates the
 * entry, raises onCaughtFish and saves the mission. Each mission check tests again for a full
 * collection. Dev menu entries grant all fish, all fish in one area, or a single fish to every
 * local player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One fish's running catch count, stored by asset id.
/// </summary>
[System.Serializable]
public class FishingCaughtData
{
    public string assetid;
    public int caughtCount;
}

[System.Serializable]
public class MissionFishingData : WorldMissionSaveData
{
    [SerializeField]
    private List<FishingCaughtData> caughtDatas = new List<FishingCaughtData>();

    /// <summary>
    /// Holds the same objects as caughtDatas, so changing a count through the dictionary also
    /// changes what gets serialized; for that reason OnBeforeSerialize needs no copy step.
    /// </summary>
    private Dictionary<string, FishingCaughtData> caughtDataDic = new Dictionary<string, FishingCaughtData>();

    public bool HasCaughtFish(string assetid)
    {
        var data = GetCaughtData(assetid);

        // An unknown asset id or a zero count both count as not caught.
        return data != null && data.caughtCount > 0;
    }

    public FishingCaughtData GetCaughtData(string assetid)
    {
        if (caughtDataDic.TryGetValue(assetid, out FishingCaughtData result))
        {
            return result;
        }

        return null;
    }

    /// <summary>
    /// A new entry is added to both collections with count 0 and then incremented, so the first
    /// catch stores 1.
    /// </summary>
    public void IncrementCaughtCount(string assetid)
    {
        FishingCaughtData data = null;
        if (!caughtDataDic.TryGetValue(assetid, out data))
        {
            data = new FishingCaughtData();
            data.assetid = assetid;

            caughtDatas.Add(data);
            caughtDataDic.Add(assetid, data);
        }

        data.caughtCount++;
    }

    public override void OnAfterDeserialize()
    {
        base.OnAfterDeserialize();

        UpdateCaughtDic();
    }

    public override void OnBeforeSerialize()
    {
        base.OnBeforeSerialize();
    }

    /// <summary>
    /// If the list holds duplicate asset ids, the first wins; later duplicates stay in the list but
    /// are never returned by lookups.
    /// </summary>
    private void UpdateCaughtDic()
    {
        caughtDataDic.Clear();


        for (int i = 0; i < caughtDatas.Count; i++)
        {
            if (!caughtDataDic.ContainsKey(caughtDatas[i].assetid))
            {
                caughtDataDic.Add(caughtDatas[i].assetid, caughtDatas[i]);
            }
        }
    }
}

public class WorldMissionFishing : WorldMission
{
    [SerializeField]
    private RewardData[] allFishesRewards;

    [SerializeField]
    private WobblyAchievement collectAllFishesAchievement;

    private MissionFishingData fishingData = new MissionFishingData();

    public Action<string, PlayerController> onCaughtFish;

    protected override void Start()
    {
        base.Start();

        // Touch the fishing system so that it's awake for bobber, etc
        UnitySingleton<FishingSystem>.TouchInstance();
    }

    protected override void SetupDevMenu()
    {
        base.SetupDevMenu();

        // Increments once per local player for each fish, so with two local players every fish's
        // count rises by 2.
        AddDevComplete(
            "Get All Fishes",
            () =>
            {
                var allFishes = GetAllFishes();

                var playerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

                foreach (var fish in allFishes)
                {
                    foreach (var playerController in playerControllers)
                    {
                        var playerUnlocker = playerController.GetPlayerControllerUnlocker();

                        if (playerUnlocker)
                        {
                            playerUnlocker.PromptFishCaught(fish);
                            IncrementCaughtCount(fish.GetAssetid(), null);
                        }
                    }
                }

                return;
            });

        if (UnitySingleton<FishingSystem>.Instance)
        {
            var allFishAreas = UnitySingleton<FishingSystem>.Instance.GetAllFishingArea();

            if (allFishAreas != null)
            {
                foreach (var fishArea in allFishAreas)
                {
                    // Each closure captures its own area.
                    var tFishArea = fishArea;

                    var getAllInArea = "Get All Fish in Area [" + tFishArea.GetTitleText() + "]";

                    // The label is used as the key, so areas that share a title, or a repeated
                    // SetupDevMenu call, do not add duplicate entries.
                    if (ContainsDevComplete(getAllInArea) == false)
                    {
                        AddDevComplete(
                            getAllInArea,
                            () =>
                            {
                                var allFishes = tFishArea.GetAllCatchables();

                                var playerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

                                foreach (var fish in allFishes)
                                {
                                    // Skips null entries and catchables that are not fish.
                                    if (!fish || fish.IsAFish() == false)
                                    {
                                        continue;
                                    }

                                    foreach (var playerController in playerControllers)
                                    {
                                        var playerUnlocker = playerController.GetPlayerControllerUnlocker();

                                        if (playerUnlocker)
                                        {
                                            playerUnlocker.PromptFishCaught(fish);
                                            IncrementCaughtCount(fish.GetAssetid(), null);
                                        }
                                    }
                                }

                                return;
                            });
                    }
                }
            }
        }

        foreach (var fish in GetAllFishes())
        {
            var tFish = fish;

            var getNameBasic = "Get " + tFish.GetFishTitle();

            if (ContainsDevComplete(getNameBasic) == false)
            {
                AddDevComplete(
                    getNameBasic,
                    () =>
                    {
                        if (tFish)
                        {
                            var playerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

                            foreach (var playerController in playerControllers)
                            {
                                var playerUnlocker = playerController.GetPlayerControllerUnlocker();

                                if (playerUnlocker)
                                {
                                    playerUnlocker.PromptFishCaught(tFish);
                                    IncrementCaughtCount(tFish.GetAssetid(), null);
                                }
                            }
                        }

                        return;
                    });
            }
        }
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        CheckCollectedAllFishes();
    }

    /// <summary>
    /// Runs on every mission check while all fish are collected, handling each local player
    /// controller.
    /// </summary>
    private void CheckCollectedAllFishes()
    {
        if (HasCollectedAllFishes())
        {
            var playerControllers = GameInstance.Instance.GetPlayerControllers();

            for (int i = 0; i < playerControllers.Count; ++i)
            {
                var playerController = playerControllers[i];

                if (playerController.IsLocal())
                {
                    foreach (var rewardData in allFishesRewards)
                    {
                        // Rewards that do not implement IRewardLocal are skipped.
                        var rewardLocal = rewardData as IRewardLocal;

                        if (rewardLocal != null)
                        {
                            rewardLocal.RewardLocal(playerController);
                        }
                    }

                    AchievementManager.Instance.UnlockAchievement(collectAllFishesAchievement, playerController);
                }
            }
        }
    }

    public FishingCaughtData GetCaughtData(string assetid)
    {
        return fishingData.GetCaughtData(assetid);
    }

    public bool HasCaughtFish(string assetid)
    {
        return fishingData.HasCaughtFish(assetid);
    }

    /// <summary>
    /// playerController may be null, as the dev menu passes null, so onCaughtFish listeners must
    /// accept that.
    /// </summary>
    public void IncrementCaughtCount(string assetid, PlayerController playerController)
    {
        fishingData.IncrementCaughtCount(assetid);

        onCaughtFish?.Invoke(assetid, playerController);

        SaveMission();
    }

    public HashSet<FishCatchableScriptableObject> GetAllFishes()
    {
        // A HashSet, so a fish found in several areas appears once; null entries and non-fish are
        // left out.
        var retList = new HashSet<FishCatchableScriptableObject>();

        var fishingSystem = UnitySingleton<FishingSystem>.Instance;

        if (fishingSystem)
        {
            var fishAreas = fishingSystem.GetAllFishingArea();

            if (fishAreas != null)
            {
                foreach (var fishArea in fishAreas)
                {
                    var allCatchables = fishArea.GetAllCatchables();

                    for (int i = 0; i < allCatchables.Length; ++i)
                    {
                        if (allCatchables[i] && allCatchables[i].IsAFish())
                        {
                            retList.Add(allCatchables[i]);
                        }
                    }
                }
            }
        }

        return retList;
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return fishingData;
    }

    /// <summary>
    /// Counts distinct catchables from every area's GetSortedCatchables(true). For example, with A
    /// caught 3 times, B caught 0 times and C never recorded, count is 1, outof is 3 and
    /// totalFishCaught is 3.
    /// </summary>
    public void GetFishStats(out int count, out int outof, out int totalFishCaught)
    {
        count = 0;
        outof = 0;
        totalFishCaught = 0;

        var fishingSystem = UnitySingleton<FishingSystem>.Instance;

        if (fishingSystem)
        {
            var fishAreas = fishingSystem.GetAllFishingArea();

            HashSet<FishCatchableScriptableObject> allCatchableFish = new HashSet<FishCatchableScriptableObject>();

            // Loop through FishAreas and get the total number of fish
            foreach (var fishArea in fishAreas)
            {
                var allCatchables = fishArea.GetSortedCatchables(true);

                for (int i = 0; i < allCatchables.Length; ++i)
                {
                    if (allCatchables[i])
                    {
                        allCatchableFish.Add(allCatchables[i]);
                    }
                }
            }

            outof = allCatchableFish.Count;

            // Loop through each fish and get the counts
            foreach (var fish in allCatchableFish)
            {
                var fishData = GetCaughtData(fish.GetAssetid());

                if (fishData != null)
                {
                    if (fishData.caughtCount > 0)
                    {
                        count++;
                    }

                    totalFishCaught += fishData.caughtCount;
                }
            }
        }
    }

    /// <summary>
    /// Returns false when no fishing system or no areas exist. Otherwise it returns false at the
    /// first fish with no catch, and true only when every fish in every non-null area has been
    /// caught.
    /// </summary>
    public bool HasCollectedAllFishes()
    {
        var fishingSystem = UnitySingleton<FishingSystem>.GetRawInstance();

        if (!fishingSystem)
        {
            return false;
        }

        var fishAreas = fishingSystem.GetAllFishingArea();

        if (fishAreas == null || fishAreas.Length == 0)
        {
            return false;
        }

        foreach (var fishArea in fishAreas)
        {
            if (fishArea)
            {
                // Get all fish from the fishArea
                var allCatchables = fishArea.GetAllCatchables();

                foreach (var fish in allCatchables)
                {
                    if (fish && fish.IsAFish())
                    {
                        // Check if we've caught it
                        string assetid = fish.GetAssetid();

                        if (HasCaughtFish(assetid) == false)
                        {
                            return false;
                        }
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Always kept off the to-do list.
    /// </summary>
    public override bool IsToDoSupport()
    {
        return false;
    }
}
