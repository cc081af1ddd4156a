/*
 * Tracks what the local player has unlocked (houses, vehicles, pets, clothing, presents and
 * counted stats) and shows on-screen notifications for unlocks, catches, missions and jobs. Awake
 * hooks onto the sibling PlayerController's network-start, RPC-registration, UI-assigned and
 * data-loaded events, so the network object, RPC ids and notification widgets arrive later, not at
 * construction. Most state lives in the player's persistent save data, which this component reads
 * and edits through PlayerController. Notification requests are queued and drained one per frame
 * by Update, only on the owning client and only while no notification is already on screen. House
 * changes made by a server for a remote player are forwarded to that player's owner by RPC, where
 * the same method runs again locally.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
#pragma warning disable CS1591
#pragma warning disable CS0109
#pragma warning disable CS0108

/// <summary>
/// Sits on the player GameObject next to PlayerController, which it needs in Awake, and optionally
/// PlayerControllerPet, which it only uses behind null checks.
/// </summary>
[DisallowMultipleComponent]
public class PlayerControllerUnlocker : MonoBehaviour
{
    /// <summary>
    /// UnlockHouse accepts a new house only while the scene's list holds fewer than this many, so
    /// with 1 a player can own at most one house per scene.
    /// </summary>
    public const int MAX_HOUSES_PER_SCENE = 1;
    /// <summary>
    /// RPC ids returned by RegisterRPC in RegisterCustomRPCs; they stay at their default until that
    /// callback runs.
    /// </summary>
    private byte RPC_CLIENT_HOUSE_UNLOCK;
    private byte RPC_CLIENT_HOUSE_LOCK;

    public delegate void HouseDelegate(Scene scene, Guid houseGUID);

    /// <summary>
    /// Raised after the BuyableHouseManager has been told, both for fresh unlocks and for houses
    /// restored from save data on the server.
    /// </summary>
    public HouseDelegate onHouseUnlocked;
    public HouseDelegate onHouseLocked;

    private PlayerController playerController;
    private PlayerControllerPet playerControllerPet;
    private HawkNetworkObject networkObject;
    private UIPlayerBasedPromptUnlockNotification unlockNotfication;
    private UIPlayerBasedPromptFishCaughtNotification fishCaughtNotification;
    private UIPlayerBasedPromptMissionInfoNotification missionStartedNotification;
    private UIPlayerBasedPromptMissionInfoNotification missionCompletedNotification;
    private UIPlayerBasedPromptSimpleNotification jobCompletedNotification;
    private UIPlayerBasedPromptSimpleNotification jobFailedNotification;

    /// <summary>
    /// Each pending unlock pairs an icon with its text; drained first-in first-out by
    /// UpdateNotificationPrompts.
    /// </summary>
    private Queue<KeyValuePair<Sprite, string>> unlockQueue = new Queue<KeyValuePair<Sprite, string>>();
    private Queue<FishCatchableScriptableObject> fishCaughtQueue = new Queue<FishCatchableScriptableObject>();
    private Queue<WorldMissionInfo> missionStartedQueue = new Queue<WorldMissionInfo>();
    private Queue<WorldMissionInfo> missionCompletedQueue = new Queue<WorldMissionInfo>();
    /// <summary>
    /// Job results carry no payload, so a count of pending prompts is enough in place of a queue.
    /// </summary>
    private int jobCompletedNotficationQueue = 0;
    private int jobFailedNotficationQueue = 0;

    private void Awake()
    {
        // GetComponent returning null here would throw on the next line, so a PlayerController on
        // the same GameObject is a precondition.
        playerController = GetComponent<PlayerController>();
        playerController.networkStart.AddCallback(NetworkStart);
        playerController.registerRPCs.AddCallback(RegisterCustomRPCs);
        playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
        playerController.onPersistentDataLoaded += OnPersistentDataLoaded;

        // May be null; every pet method checks it before use.
        playerControllerPet = GetComponent<PlayerControllerPet>();
    }

    public void UnlockNoneClothes()
    {
        // Deferred until the content manager reports it has loaded, so default clothing is
        // unlocked even if this is called before content is ready.
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() => 
        {
            UnitySingleton<PersistentContentManager>.Instance.UnlockDefaultClothing(this);
        });
    }
    private void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_HOUSE_UNLOCK = networkObject.RegisterRPC(ClientHouseUnlock);
        RPC_CLIENT_HOUSE_LOCK = networkObject.RegisterRPC(ClientHouseLock);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        // Until this is set, Update does nothing and the owner-only prompt and vehicle methods
        // return early.
        this.networkObject = networkObject;
    }

    private void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        UIPlayerBasedPromptCanvas uiPromptCanvas = playerBasedUI.GetUIPromptCanvas();
        // Without a prompt canvas the widget fields stay null, and each queue branch in
        // UpdateNotificationPrompts then skips that kind, leaving its items queued.
        if (uiPromptCanvas)
        {
            unlockNotfication = uiPromptCanvas.GetUnlockNotification();
            fishCaughtNotification = uiPromptCanvas.GetFishCaughtNotification();
            missionStartedNotification = uiPromptCanvas.GetMissionStartedNotfication();
            missionCompletedNotification = uiPromptCanvas.GetMissionCompletedNotfication();
            jobCompletedNotification = uiPromptCanvas.GetJobCompleteNotification();
            jobFailedNotification = uiPromptCanvas.GetJobFailedNotification();
        }
    }

    private void Update()
    {
        if (networkObject == null)
            return;

        // Queued notifications are held back while the loading screen is up, so they appear after
        // it closes rather than behind it.
        if (UnitySingleton<UILoadingCanvas>.Instance.IsShowingLoading())
            return;

        UpdateNotificationPrompts();
    }

    private void UpdateNotificationPrompts()
    {
        // Mission and job prompts can be queued on any copy, but only the owner ever drains and
        // shows them.
        if (!networkObject.IsOwner())
            return;
        // Only one notification is shown at a time: if any of the six widgets is still visible,
        // nothing new starts this frame.
        if (unlockNotfication && unlockNotfication.IsShowing() ||
            fishCaughtNotification && fishCaughtNotification.IsShowing() ||
            missionStartedNotification && missionStartedNotification.IsShowing() ||
            missionCompletedNotification && missionCompletedNotification.IsShowing() ||
            jobCompletedNotification && jobCompletedNotification.IsShowing() ||
            jobFailedNotification && jobFailedNotification.IsShowing())
            return;

        // Fixed priority: job completed, job failed, unlock, fish caught, mission started, mission
        // completed. Each branch shows one item and returns, so at most one notification starts
        // per frame; for example, two pending job completions and one unlock show as completion,
        // completion, then unlock.
        if (jobCompletedNotficationQueue > 0 && jobCompletedNotification)
        {
            jobCompletedNotficationQueue--;
            jobCompletedNotification.Show();
            return;
        }
        if (jobFailedNotficationQueue > 0 && jobFailedNotification)
        {
            jobFailedNotficationQueue--;
            jobFailedNotification.Show();
            return;
        }
        if (unlockQueue.Count > 0 && unlockNotfication)
        {
            KeyValuePair<Sprite, string> value = unlockQueue.Dequeue();
            unlockNotfication.Show(value);
            return;
        }
        if (fishCaughtQueue.Count > 0 && fishCaughtNotification)
        {
            FishCatchableScriptableObject fish = fishCaughtQueue.Dequeue();
            // A fish asset destroyed since it was queued is dropped silently, but still uses up
            // this frame's turn.
            if (fish)
            {
                fishCaughtNotification.Show(fish);
            }
            return;
        }
        if (missionStartedQueue.Count > 0 && missionStartedNotification)
        {
            WorldMissionInfo missionInfo = missionStartedQueue.Dequeue();
            if (missionInfo != null)
            {
                missionStartedNotification.Show(missionInfo);
            }
            return;
        }
        if (missionCompletedQueue.Count > 0 && missionCompletedNotification)
        {
            WorldMissionInfo missionInfo = missionCompletedQueue.Dequeue();
            if (missionInfo != null)
            {
                missionCompletedNotification.Show(missionInfo);
            }
            return;
        }
    }

    public void ShowCounter(PromptCounterType counterType)
    {
        // Without misc data none of the counter types has display data, so nothing is shown.
        MiscDataScriptableObject miscData = UnitySingleton<PersistentContentManager>.Instance.GetMiscData();
        if (miscData)
        {
            switch(counterType)
            {
                case PromptCounterType.Present:
                    // Shows collected against total, for example 7 of 12 presents in the active
                    // scene.
                    HasUnlockedAllPresentsInActiveScene(out int current, out int outOf);
                    PromptCounter(miscData.GetCounterData(counterType), current, outOf);
                    break;
                case PromptCounterType.Snowman:
                    SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
                    if(data != null && data.MiscData != null)
                    {
                        ushort stat = data.MiscData.GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed);
                        // Snowman and candy cane counters pass no total, so PromptCounter forwards
                        // its default of -1.
                        PromptCounter(miscData.GetCounterData(counterType), stat);
                    }
                    break;
                case PromptCounterType.ToxicWasteBarrelsFed:
                    data = playerController.GetPlayerPersistentData();
                    if (data != null && data.MiscData != null)
                    {
                        int stat = data.MiscData.GetWobblyStat(WobblyPlayerStat.ToxicWasteBarrelsFed);
                        // The displayed goal moves from 25 to 50 once the first threshold is
                        // reached: 12 barrels shows 12 of 25, while 30 shows 30 of 50.
                        if (stat < 25)
                        {
                            PromptCounter(miscData.GetCounterData(PromptCounterType.ToxicWasteBarrelsFed), stat, 25);
                        }
                        else
                        {
                            PromptCounter(miscData.GetCounterData(PromptCounterType.ToxicWasteBarrelsFed), stat, 50);
                        }
                    }
                    break;
                case PromptCounterType.CandyCanes:
                    data = playerController.GetPlayerPersistentData();
                    if (data != null && data.MiscData != null)
                    {
                        ushort stat = data.MiscData.GetWobblyStat(WobblyPlayerStat.CandyCanes);
                        PromptCounter(miscData.GetCounterData(counterType), stat);
                    }
                    break;
            }
        }
        
    }

    /// <summary>
    /// Both mission prompts copy the mission's info at call time and queue it; a null mission or
    /// null info queues nothing.
    /// </summary>
    public void PromptMissionCompleted(WorldMission worldMission)
    {
        if(worldMission)
        {
            WorldMissionInfo info = worldMission.GetWorldMissionInfo();
            if (info != null)
                missionCompletedQueue.Enqueue(info);
        }
    }

    public void PromptMissionStarted(WorldMission worldMission)
    {
        if (worldMission)
        {
            WorldMissionInfo info = worldMission.GetWorldMissionInfo();
            if (info != null)
                missionStartedQueue.Enqueue(info);
        }
    }

    /// <summary>
    /// Forwards to the player's UI controller; silently does nothing if either the controller or
    /// its UI is missing.
    /// </summary>
    public void PromptCounter(GameplayCounterPromptDisplayData displayData, int current, int outof = -1)
    {
        if (playerController)
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.PromptCounter(displayData, current, outof);
            }
        }
    }

    public bool IsPromptCounterShowing()
    {
        if (playerController)
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                return playerControllerUI.IsPromptCounterShowing();
            }
        }
        return false;
    }

    /// <summary>
    /// The handle is passed through unchanged, so the matching UnlockPromptCounter call must supply
    /// the same object.
    /// </summary>
    public void LockPromptCounter(object handle)
    {
        if (playerController)
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.LockPromptCounter(handle);
            }
        }
    }

    public void UnlockPromptCounter(object handle)
    {
        if (playerController)
        {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
            if (playerControllerUI)
            {
                playerControllerUI.UnlockPromptCounter(handle);
            }
        }
    }

    /// <summary>
    /// Only counts the request; Update shows one job prompt per pending count when the screen is
    /// free.
    /// </summary>
    public void PromptJobCompleted()
    { 
        jobCompletedNotficationQueue++;
    }

    public void PromptJobFailed()
    {
        jobFailedNotficationQueue++;
    }

    public void PromptUnlock(Sprite unlockSprite, string unlockText)
    {
        // Unlock and fish prompts are dropped, not queued, on non-owners and before the network
        // object exists.
        if (networkObject == null || !networkObject.IsOwner())
            return;

        unlockQueue.Enqueue(new KeyValuePair<Sprite, string>(unlockSprite, unlockText));
    }

    public void PromptFishCaught(FishCatchableScriptableObject fishCatchable)
    {
        if (networkObject == null || !networkObject.IsOwner() || fishCatchable == null)
            return;

        fishCaughtQueue.Enqueue(fishCatchable);
    }

    /// <summary>
    /// Returns true only when the house was actually added to save data. With MAX_HOUSES_PER_SCENE
    /// at 1, a scene that already has a house makes this return false without touching data or
    /// raising events.
    /// </summary>
    public bool UnlockHouse(Scene scene, Guid houseGUID)
    {
        if (playerController == null)
            return false;

        bool success = false;
        SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
        if (data != null)
        {
            List<Guid> houses = data.HousesData.GetHouses(scene);
            if (houses == null || houses.Count < MAX_HOUSES_PER_SCENE)
            {
                success = data.HousesData.AddHouse(scene, houseGUID);
            }
        }
        if (success)
        {
            OnHouseUnlocked(scene, houseGUID);
        }
        // A server acting on a remote player's copy sends only the GUID to that player's owner,
        // whose ClientHouseUnlock repeats the unlock there; on the owner this condition is false,
        // so it does not echo back.
        if (success && networkObject.IsServer() && !networkObject.IsOwner())
        {
            networkObject.SendRPC(RPC_CLIENT_HOUSE_UNLOCK, RPCRecievers.Owner, houseGUID);
        }
        return success;
    }
    /// <summary>
    /// Mirrors UnlockHouse: events and the owner RPC follow only if RemoveHouse reports success.
    /// </summary>
    public bool LockHouse(Scene scene, Guid houseGUID)
    {
        if (playerController == null)
            return false;

        bool success = false;
        SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
        if (data != null)
        {
            success = data.HousesData.RemoveHouse(scene, houseGUID);
        }
        if (success)
        {
            OnHouseLocked(scene, houseGUID);
        }
        if (success && networkObject.IsServer() && !networkObject.IsOwner())
        {
            networkObject.SendRPC(RPC_CLIENT_HOUSE_LOCK, RPCRecievers.Owner, houseGUID);
        }
        return success;
    }

    /// <summary>
    /// Vehicle state is read and written only on the owner; on other copies the vehicle methods do
    /// nothing, and the queries return false or null.
    /// </summary>
    public void UnlockVehicle(PlayerVehicle vehicle)
    {
        if (networkObject == null)
            return;

        if (networkObject.IsOwner())
        {

            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerVehiclesData vehiclesData = data.VehiclesData;
                if (vehiclesData != null)
                {
                    vehiclesData.UnlockVehicle(vehicle);
                }
            }
        }
    }
    public void LockVehicle(PlayerVehicle vehicle)
    {
        if (networkObject == null)
            return;

        if (networkObject.IsOwner())
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerVehiclesData vehiclesData = data.VehiclesData;
                if (vehiclesData != null)
                {
                    vehiclesData.LockVehicle(vehicle);
                }
            }
        }
    }

    /// <summary>
    /// Pet unlocks are delegated to PlayerControllerPet and ignored when that component is absent.
    /// </summary>
    public void UnlockPet(Pet pet)
    {
        if (playerControllerPet)
        {
            playerControllerPet.UnlockPet(pet);
        }
    }
    public void LockPet(Pet pet)
    {
        if (playerControllerPet)
        {
            playerControllerPet.LockPet(pet);
        }
    }

    public bool IsPetUnlocked(Pet pet)
    {
        if (playerControllerPet)
        {
            return playerControllerPet.IsPetUnlocked(pet);
        }
        return false;
    }

    public bool IsVehicleUnlocked(PlayerVehicle vehicle)
    {
        if (networkObject == null)
            return false;

        if (networkObject.IsOwner())
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerVehiclesData vehiclesData = data.VehiclesData;
                if (vehiclesData != null)
                {
                    return vehiclesData.IsVehicleUnlocked(vehicle);
                }
            }
        }
        return false;
    }

    public void UpdateVehicleCustomizeData(PlayerVehicle vehicle)
    {
        if (networkObject == null)
            return;

        if (networkObject.IsOwner())
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerVehiclesData vehiclesData = data.VehiclesData;
                if (vehiclesData != null)
                {
                    vehiclesData.UpdateCustomizeData(vehicle);
                }
            }
        }
    }

    /// <summary>
    /// Returns the customize data stored when the vehicle was unlocked, or null if it was never
    /// unlocked or this copy is not the owner.
    /// </summary>
    public VehicleCustomizeDataBase GetVehicleCustomizeData(PlayerVehicle vehicle)
    {
        if (networkObject == null)
            return null;

        if (networkObject.IsOwner())
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerVehiclesData vehiclesData = data.VehiclesData;
                if (vehiclesData != null)
                {
                    VehicleData vehicleData = vehiclesData.GetUnlockedData(vehicle);
                    if (vehicleData != null)
                        return vehicleData.CustomizeData;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Adds an exported entry to the list for the piece's selection type only when no existing
    /// entry matches it, so repeat unlocks do not create duplicates.
    /// </summary>
    public void UnlockClothing(ClothingPiece clothingPiece)
    {
        if (playerController == null || !clothingPiece)
            return;

        if (playerController.GetPlayerPersistentData() == null || playerController.GetPlayerPersistentData().WardrobeData == null)
            return;

        List<ClothingPieceData> unlockedClothing = playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        if (unlockedClothing != null && !unlockedClothing.Exists(x => x.IsClothingPiece(clothingPiece)))
        {
            Debug.Log("Unlocked clothing " + clothingPiece.gameObject.name + " type " + clothingPiece.GetClothingSelectionType());
            unlockedClothing.Add(clothingPiece.ExportClothingPieceData());
        }
    }
    public void LockClothing(ClothingPiece clothingPiece)
    {
        if (playerController == null || !clothingPiece)
            return;

        if (playerController.GetPlayerPersistentData() == null || playerController.GetPlayerPersistentData().WardrobeData == null)
            return;

        List<ClothingPieceData> unlockedClothing = playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        // RemoveAll drops every matching entry, and the log line is written only if at least one
        // was found.
        if (unlockedClothing != null && unlockedClothing.RemoveAll(x => x.IsClothingPiece(clothingPiece)) > 0)
        {
            Debug.Log("Locked clothing " + clothingPiece.gameObject.name);
        }
    }

    /// <summary>
    /// Only the local player records presents. A present without a GUID component changes no data,
    /// yet the counter is still shown and rewards re-evaluated.
    /// </summary>
    public void UnlockPresent(Present present)
    {
        if (!present || !playerController)
            return;
        
        if (!playerController.IsLocal())
            return;

        GUIDComponent guidComponent = present.GetGUIDComponent();
        if (guidComponent)
        {
            Guid guid = guidComponent.GetGUID();
            playerController.GetPlayerPersistentData().MiscData.UnlockPresent(guid);
        }

        ShowCounter(PromptCounterType.Present);
        OnPresentUnlockedChanged();
    }

    public void LockPresent(Present present)
    {
        if (!present || !playerController)
            return;

        if (!playerController.IsLocal())
            return;

        GUIDComponent guidComponent = present.GetGUIDComponent();
        if (guidComponent)
        {
            Guid guid = guidComponent.GetGUID();
            playerController.GetPlayerPersistentData().MiscData.LockPresent(guid);
        }

        OnPresentUnlockedChanged();
    }

    /// <summary>
    /// Clears all present unlocks, then re-runs the reward check on the new counts.
    /// </summary>
    public void LockAllPresents()
    {
        if (!playerController)
            return;

        if (!playerController.IsLocal())
            return;

        playerController.GetPlayerPersistentData().MiscData.LockAllPresents();

        OnPresentUnlockedChanged();
    }

    public bool IsPresentUnlocked(Present present)
    {
        if (!present || !playerController)
            return false;

        if (!playerController.IsLocal())
            return false;

        GUIDComponent guidComponent = present.GetGUIDComponent();
        if (guidComponent && playerController.GetPlayerPersistentData() != null)
        {
            Guid guid = guidComponent.GetGUID();
            return playerController.GetPlayerPersistentData().MiscData.IsPresentUnlocked(guid);
        }
        return false;
    }

    /// <summary>
    /// Matches by the piece's selection type list first, then by IsClothingPiece within it.
    /// </summary>
    public bool IsClothingUnlocked(ClothingPiece clothingPiece)
    {
        if (playerController == null || playerController.GetPlayerPersistentData() == null || playerController.GetPlayerPersistentData().WardrobeData == null || !clothingPiece)
            return false;

        List < ClothingPieceData > unlockedClothing = playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        if (unlockedClothing != null && unlockedClothing.Exists(x => x.IsClothingPiece(clothingPiece)))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first matching entry for the piece, or null when it is not unlocked or data is
    /// missing.
    /// </summary>
    public ClothingPieceData? GetClothingData(ClothingPiece clothingPiece)
    {
        if (playerController == null || playerController.GetPlayerPersistentData() == null || playerController.GetPlayerPersistentData().WardrobeData == null || !clothingPiece)
            return null;

        List<ClothingPieceData> unlockedClothing = playerController.GetPlayerPersistentData().WardrobeData.GetUnlockedClothingData(clothingPiece.GetClothingSelectionType());
        if (unlockedClothing != null)
        {
            for (int i = 0; i < unlockedClothing.Count; i++)
            {
                if (unlockedClothing[i].IsClothingPiece(clothingPiece))
                {
                    return unlockedClothing[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Compares against the given scene's list, so the same GUID can be unlocked in one scene and
    /// not another.
    /// </summary>
    public bool IsHouseUnlocked(Scene scene, Guid houseGUID)
    {

        SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
        if (data != null)
        {
            return data.HousesData.ContainsHouse(scene, houseGUID);
        }
        return false;
    }

    /// <summary>
    /// Always checks against the currently active scene.
    /// </summary>
    public bool IsHouseUnlocked(BuyableHouse house)
    {
        if(house == null)
            return false;

        return IsHouseUnlocked(SceneManager.GetActiveScene(), house.GetHouseGUID());
    }

    public int GetHousesUnlockedCount()
    {
        return GetHousesUnlockedCount(SceneManager.GetActiveScene());
    }

    public int GetHousesUnlockedCount(Scene scene)
    {

        SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
        if (data != null)
        {
            List<System.Guid> houses = data.HousesData.GetHouses(scene);
            if(houses != null)
                return houses.Count;
        }
        return 0;
    }

    /// <summary>
    /// Counts only the saved present GUIDs that PresentManager recognises, and returns 0 when the
    /// manager or data is missing.
    /// </summary>
    public int GetUnlockedPresentCountInActiveScene()
    {
        if (playerController)
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null && data.MiscData != null)
            {
                PresentManager presentManager = UnitySingleton<PresentManager>.Instance;
                if (presentManager)
                {
                    return presentManager.GetUnlockedPresentCount(data.MiscData.presentsUnlocked);
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns 0 whenever the controller, save data or misc data is unavailable, which callers
    /// cannot tell apart from a real zero.
    /// </summary>
    public ushort GetWobblyStat(WobblyPlayerStat playerStat)
    {
        if(playerController)
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerMiscData miscData = data.MiscData;
                if (miscData != null)
                {
                    return miscData.GetWobblyStat(playerStat);
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Only the local player writes stats; each write then runs OnStatChanged for milestone rewards
    /// and counter prompts.
    /// </summary>
    public void SetWobblyStat(WobblyPlayerStat playerStat, ushort stat)
    {
        if (playerController && playerController.IsLocal())
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null)
            {
                PlayerMiscData miscData = data.MiscData;
                if (miscData != null)
                {
                    miscData.SetWobblyStat(playerStat, stat);
                    OnStatChanged(playerStat, miscData);
                }
            }
        }
    }

    public bool HasUnlockedAllPresentsInActiveScene(out int currentCount, out int outOfCount)
    {
        currentCount = 0;
        outOfCount = 0;
        if (playerController)
        {
            SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
            if (data != null && data.MiscData != null)
            {
                PresentManager presentManager = UnitySingleton<PresentManager>.Instance;
                if (presentManager)
                {
                    // Both out values are assigned inside the comparison, so callers get the
                    // counts even when the result is false; for example 12 of 12 returns true, 11
                    // of 12 returns false with current 11 and total 12. If the manager or data is
                    // missing both stay 0 and the result is false.
                    return (currentCount = presentManager.GetUnlockedPresentCount(data.MiscData.presentsUnlocked)) == (outOfCount = presentManager.GetAllPresentCount());
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Takes the last GUID in the active scene's list as the most recent house and looks it up in
    /// BuyableHouseManager; returns null when the list is empty or missing.
    /// </summary>
    public BuyableHouse GetLastHouseBrought()
    {
        BuyableHouse buyableHouse = null;
        SavePlayerPersistentData data = playerController.GetPlayerPersistentData();
        if (data != null)
        {
            List<Guid> unlocked = data.HousesData.GetHouses(SceneManager.GetActiveScene());
            if (unlocked != null && unlocked.Count > 0)
            {
                buyableHouse = UnitySingleton<BuyableHouseManager>.Instance.GetHouse(unlocked[unlocked.Count - 1]);
            }
        }

        return buyableHouse;
    }

    /// <summary>
    /// The owner restores its own unlock state: default clothing, saved presents, then the present
    /// reward check. The server separately re-announces saved houses, so a host runs both parts.
    /// </summary>
    private void OnPersistentDataLoaded(SavePlayerPersistentData data)
    {
        if (networkObject.IsOwner())
        {
            UnlockNoneClothes();

            if (UnitySingleton<PresentManager>.Instance)
                UnitySingleton<PresentManager>.Instance.UnlockSavedPresents(playerController);
            OnPresentUnlockedChanged();
            PlayerMiscData miscData = data.MiscData;
            if(miscData != null)
                OnStatChanged(WobblyPlayerStat.None, miscData, true);
        }

        if (networkObject.IsServer())
        {
            HandlePlayerPersistentHousesUnlocked(data);
        }
    }

    private void OnPresentUnlockedChanged()
    {
        bool bHasUnlockedAllPresents = HasUnlockedAllPresentsInActiveScene(out int currentCount, out int outOfCount);

        // Uses integer division, so with 7 presents in the scene the half reward needs only 3.
        if (currentCount >= outOfCount/2)
        {
            LoadScene level = UnitySingleton<GameInstance>.Instance.GetActiveLoadScene();
            StaticRewardData staticRewardData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
            if(staticRewardData)
            {
                IRewardLocal reward = staticRewardData.GetHalfPresentsReward(level);
                if (reward != null)
                {
                    reward.RewardLocal(playerController);
                }
            }
        }
        // bHasUnlockedAllPresents is true only when the collected count equals the scene total, so
        // this branch can also run on every later change once everything has been found.
        if (bHasUnlockedAllPresents)
        {
            LoadScene level = UnitySingleton<GameInstance>.Instance.GetActiveLoadScene();
            StaticRewardData staticRewardData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
            if (staticRewardData)
            {
                IRewardLocal reward = staticRewardData.GetAllPresentsReward(level);
                if (reward != null)
                {
                    reward.RewardLocal(playerController);
                }
            }
            if (level == LoadScene.WobblyIsland)
            {
                AchievementManager.Instance.UnlockAchievement(WobblyAchievement.COLLECT_ALL_PRESENTS_ON_WOBBLY_ISLAND, playerController);
            }
        }
    }

    private void OnStatChanged(WobblyPlayerStat playerStat, PlayerMiscData miscData, bool bInital = false)
    {
        // With bInital set nothing runs, so loading saved stats fires no milestone rewards or
        // counter prompts.
        if (!bInital)
        {
            switch (playerStat)
            {
                case WobblyPlayerStat.CandyCanes:
                    {
                        // Rewards are granted at every multiple of ten, for example on reaching
                        // 10, 20 or 30 candy canes, and the counter is shown after each change
                        // either way.
                        if (miscData.GetWobblyStat(WobblyPlayerStat.CandyCanes) % 10 == 0)
                        {
                            StaticRewardData staticRewardData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
                            if (staticRewardData)
                            {
                                SpecialCounterRewardData specialCounterRewardData = staticRewardData.GetCandyCanesCounterRewardData();
                                if (specialCounterRewardData)
                                {
                                    specialCounterRewardData.Unlock(playerController);
                                }
                            }
                        }
                        ShowCounter(PromptCounterType.CandyCanes);
                    }
                    break;
                case WobblyPlayerStat.SnowmanDestroyed:
                    {
                        if (miscData.GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed) % 10 == 0)
                        {
                            StaticRewardData staticRewardData = UnitySingleton<PersistentContentManager>.Instance.GetStaticRewardData();
                            if (staticRewardData)
                            {
                                SpecialCounterRewardData specialCounterRewardData = staticRewardData.GetSnowmanCounterRewardData();
                                if (specialCounterRewardData)
                                {
                                    specialCounterRewardData.Unlock(playerController);
                                }
                            }
                        }
                        ShowCounter(PromptCounterType.Snowman);
                    }
                    break;
                // Toxic waste barrels have no milestone reward here, only the counter prompt.
                case WobblyPlayerStat.ToxicWasteBarrelsFed:
                    {
                        ShowCounter(PromptCounterType.ToxicWasteBarrelsFed);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Raises unlock events for houses already in save data without adding them again, so the
    /// manager and listeners learn about them after load.
    /// </summary>
    private void HandlePlayerPersistentHousesUnlocked(SavePlayerPersistentData data)
    {
        List<Guid> unlocked = data.HousesData.GetHouses(SceneManager.GetActiveScene());
        if (unlocked != null)
        {
            foreach (Guid guid in unlocked)
            {
                OnHouseUnlocked(SceneManager.GetActiveScene(), guid);
            }
        }
    }

    /// <summary>
    /// Raises lock events for each saved house in the active scene but leaves the save data
    /// untouched.
    /// </summary>
    private void HandlePlayerPersistentHousesLock(SavePlayerPersistentData data)
    {
        if (data != null)
        {
            List<Guid> unlocked = data.HousesData.GetHouses(SceneManager.GetActiveScene());
            if (unlocked != null)
            {
                foreach (Guid guid in unlocked)
                {
                    OnHouseLocked(SceneManager.GetActiveScene(), guid);
                }
            }
        }
    }

    /// <summary>
    /// Informs the BuyableHouseManager before the public event, so listeners see the manager
    /// already updated.
    /// </summary>
    private void OnHouseUnlocked(Scene scene, Guid houseGUID)
    {
        UnitySingleton<BuyableHouseManager>.Instance.HouseUnlocked(playerController, houseGUID);
        onHouseUnlocked?.Invoke(scene, houseGUID);
    }

    private void OnHouseLocked(Scene scene, Guid houseGUID)
    {
        // Unlike OnHouseUnlocked, the manager is called only if an instance exists; this path is
        // also reached from OnDestroy.
        if (UnitySingleton<BuyableHouseManager>.InstanceExists)
        {
            UnitySingleton<BuyableHouseManager>.Instance.HouseSold(playerController, houseGUID);
        }
        onHouseLocked?.Invoke(scene, houseGUID);
    }

    private void OnDestroy()
    {
        if (playerController)
        {
            // Releases this player's houses in the active scene from the manager and listeners
            // when the player object goes away; the saved ownership itself is kept.
            HandlePlayerPersistentHousesLock(playerController.GetPlayerPersistentData());
        }
    }

    /// <summary>
    /// Runs on the owner when the server forwards a house unlock. Only the GUID is sent, so the
    /// owner applies it to its own active scene.
    /// </summary>
    private void ClientHouseUnlock(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsOwner())
            return;

        Guid houseGUID = reader.ReadGUID();
        UnlockHouse(SceneManager.GetActiveScene(), houseGUID);
    }

    /// <summary>
    /// Owner-side counterpart for house locks; like the unlock handler, it reads only a GUID and
    /// uses the active scene.
    /// </summary>
    private void ClientHouseLock(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsOwner())
            return;

        Guid houseGUID = reader.ReadGUID();
        LockHouse(SceneManager.GetActiveScene(), houseGUID);
    }
}

#pragma warning restore CS1591
#pragma warning restore CS0109
#pragma warning restore CS0108
