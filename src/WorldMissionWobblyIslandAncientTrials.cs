/*
 * Runs a staged island mission. After an intro, players find and deliver scrolls, and a flag
 * records that the all-scrolls-delivered step has played. They then deliver a hat through a door
 * cutscene and complete the trials and a post-trials step, after which the mission completes.
 * WorldMissionWobblyIslandAncientTrialsData stores this progress as flags plus two bit sets of
 * scroll types. Each stage setter changes its flag once, saves, and raises an event.
 * OnMissionCheck reads the flags to drive minimap icons, the hat icon and rewards, and
 * GetMissionTasks adds a task for each stage as the earlier one finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

[Serializable]
public class WorldMissionWobblyIslandAncientTrialsData : WorldMissionSaveData
{
    public bool bIntro;
    /// <summary>
    /// Each AncientTrialsScrollChestType value is tested as a flag with &amp;. The per-scroll loops
    /// in the mission therefore count one for each enum value whose bits are set here.
    /// </summary>
    public AncientTrialsScrollChestType foundScrolls;
    public AncientTrialsScrollChestType deliveredScrolls;
    public bool bHasAllScrollsDeliveredPlayed;
    public bool bHasDeliveredHat;
    public bool bHasCompletedTheTrials;
    public bool bPostCompletedTrials;

    public bool IsScrollFound(AncientTrialsScrollChestType scroll)
    {
        return (foundScrolls & scroll) != 0;
    }

    public void SetScrollFound(AncientTrialsScrollChestType scroll, bool bFound)
    {
        if (bFound) {
            foundScrolls |= scroll;
        }
        else {
            foundScrolls &= ~scroll;
        }
    }

    public bool IsScrollDelivered(AncientTrialsScrollChestType scroll)
    {
        return (deliveredScrolls & scroll) != 0;
    }

    public void SetScrollDelivered(AncientTrialsScrollChestType scroll, bool bDelivered)
    {
        // Delivering a scroll requires it to have been found. Otherwise the call logs an error and
        // leaves deliveredScrolls unchanged, and this applies to clearing as well.
        if (IsScrollFound(scroll) == false) {
            Debug.LogError("You can't deliver the scroll if you haven't found it!");

            return;
        }

        if (bDelivered) {
            deliveredScrolls |= scroll;
        }
        else {
            deliveredScrolls &= ~scroll;
        }
    }
}


public class WorldMissionWobblyIslandAncientTrials : WorldMission
{
    [SerializeField]
    private AssetReference trialDoorCutscene;
    [SerializeField]
    RewardClothesData ancientTrialHatReward;
    [SerializeField]
    private GameplayCounterPromptDisplayData scrollCounterData;
    [SerializeField]
    private MinimapIcon minimapIcon_ScrollsNeedToBeDeliveried;
    [SerializeField]
    private MinimapIcon minimapIcon_WhirlPoolCave;
    [SerializeField]
    private MinimapIcon minimapIcon_CompleteTrials;
    [SerializeField]
    RewardVehicleData rewardHoverboard;
    [SerializeField]
    private MissionShowGUID hatMissionIcon;

    [SerializeField]
    private LocalizedString scrollsTask;
    [SerializeField]
    private LocalizedString hatTask;
    [SerializeField]
    private LocalizedString trialsTask;

    public Action onDeliveredHat;
    public Action onCompletedTrials;
    public Action onPostCompletedTrials;
    public Action<AncientTrialsScrollChestType, bool> onScrollsFoundChanged;
    public Action<AncientTrialsScrollChestType, bool> onScrollsDeliveredChanged;

    private WorldMissionWobblyIslandAncientTrialsData data = new WorldMissionWobblyIslandAncientTrialsData();
    /// <summary>
    /// Non-null while the door cutscene runs, which blocks a second start.
    /// </summary>
    private Coroutine trialDoorCutsceneCoroutine = null;


    protected override void Awake()
    {
        base.Awake();

        // All three icons start hidden; OnMissionCheck reveals each one when its stage is reached.
        if (minimapIcon_ScrollsNeedToBeDeliveried) {
            minimapIcon_ScrollsNeedToBeDeliveried.SetGlobalVisible(false);
        }

        if (minimapIcon_WhirlPoolCave) {
            minimapIcon_WhirlPoolCave.SetGlobalVisible(false);
        }

        if (minimapIcon_CompleteTrials) {
            minimapIcon_CompleteTrials.SetGlobalVisible(false);
        }
    }

    protected override void OnCompleteMission(bool bPreviousCompleted)
    {
        base.OnCompleteMission(bPreviousCompleted);

        // The same rewards are also handed out in OnMissionCheck when the matching flags are set.
        // RewardLocal is called on each such pass for every local player controller.
        RewardAncientHat();

        RewardHoverboard();
    }

    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        // A saved intro flag restarts the mission on every check, and nothing below runs until the
        // intro has played.
        if (data.bIntro) {
            StartMissionIfNotAlready(true);
        }

        if (HasIntroPlayed() == false) return;

        // Scrolls

        bool bPlayedAllScrollsDelivered = HasPlayedAllScrollsDelivered();

        if (minimapIcon_ScrollsNeedToBeDeliveried) {
            // The delivery icon stays visible until the all-scrolls-delivered step has been
            // recorded.
            minimapIcon_ScrollsNeedToBeDeliveried.SetGlobalVisible(bPlayedAllScrollsDelivered == false);
        }

        // Hat

        bool bDeliveredHat = HasDeliveredHat();

        // The whirlpool cave icon is shown only between the all-delivered step and the hat
        // delivery. Before that stage it is left as Awake set it.
        if (bPlayedAllScrollsDelivered) {
            if (bDeliveredHat) {
                RewardAncientHat();

                if (minimapIcon_WhirlPoolCave) {
                    minimapIcon_WhirlPoolCave.SetGlobalVisible(false);
                }
            }
            else {
                if (minimapIcon_WhirlPoolCave) {
                    minimapIcon_WhirlPoolCave.SetGlobalVisible(true);
                }
            }
        }

        if (hatMissionIcon) {
            // Passing this as the handle gives the mission one vote in MissionShowGUID's handle
            // count. For example, scrolls done with the hat not yet delivered adds the vote, and
            // delivering the hat withdraws it on the next check.
            hatMissionIcon.SetVisible(this, bPlayedAllScrollsDelivered && !bDeliveredHat);
        }

        // Trials Completed

        bool bCompletedTrials = HasCompletedTrials();

        if (bDeliveredHat) {
            if (bCompletedTrials) {
                if (minimapIcon_CompleteTrials) {
                    minimapIcon_CompleteTrials.SetGlobalVisible(false);
                }
            }
            else {
                if (minimapIcon_CompleteTrials) {
                    minimapIcon_CompleteTrials.SetGlobalVisible(true);
                }
            }
        }

        // Completed the trials, give reward and complete

        if (bCompletedTrials) {
            // Finishing the trials grants the hoverboard on every check, but the mission completes
            // only once the post-trials step is also recorded.
            RewardHoverboard();

            if (HasPostCompletedTrials()) {
                CompleteMission(false);
            }
        }
    }

    protected override void OnMissionDataLoaded(object data)
    {
        base.OnMissionDataLoaded(data);
    }

    public void PlayedIntro()
    {
        // Each stage setter returns early if its flag is already set, so a repeat call neither
        // saves nor raises events.
        if (data.bIntro) return;

        data.bIntro = true;

        SaveMission();

        StartMissionIfNotAlready(true);
    }

    public void CompleteTrials()
    {
        if (data.bHasCompletedTheTrials) return;

        data.bHasCompletedTheTrials = true;

        onCompletedTrials?.Invoke();

        SaveMission();
    }

    public void PostCompleteTrials()
    {
        if (data.bPostCompletedTrials) return;

        data.bPostCompletedTrials = true;

        onPostCompletedTrials?.Invoke();

        SaveMission();
    }

    public void PlayTrialDoorCutscene()
    {
        // Starting is also refused once the hat is delivered, because the end of this cutscene is
        // what records the delivery.
        if (trialDoorCutsceneCoroutine != null || HasDeliveredHat() == true) return;

        trialDoorCutsceneCoroutine = StartCoroutine(PlayTrialDoorCutscene_Enumerator());
    }

    public void PlayedAllScrollsDelivered()
    {
        if (data.bHasAllScrollsDeliveredPlayed) return;

        data.bHasAllScrollsDeliveredPlayed = true;

        SaveMission();
    }

    IEnumerator PlayTrialDoorCutscene_Enumerator()
    {
        // The cutscene is awaited, so DeliveredHat runs only after it ends. The handle is cleared
        // first, and the hat flag set next then blocks any further start.
        yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(trialDoorCutscene);

        trialDoorCutsceneCoroutine = null;

        DeliveredHat();
    }

    void RewardAncientHat()
    {
        if (ancientTrialHatReward) {
            // The reward goes to each local player controller only.
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

            for (int i = 0; i < playerControllers.Count; i++) {
                ancientTrialHatReward.RewardLocal(playerControllers[i]);
            }
        }
    }

    void RewardHoverboard()
    {
        if (rewardHoverboard) {
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

            for (int i = 0; i < playerControllers.Count; i++) {
                rewardHoverboard.RewardLocal(playerControllers[i]);
            }
        }
    }

    void DeliveredHat()
    {
        if (data.bHasDeliveredHat) return;

        data.bHasDeliveredHat = true;

        SaveMission();

        onDeliveredHat?.Invoke();
    }

    protected override void OnSaveMission()
    {
        base.OnSaveMission();
    }

    public void PromptScrollsCounter(PlayerController playerController = null)
    {
        int scrollCount = GetScrollsCollectedCount();
        // The total is the number of enum values, so two found bits with four values prompts 2 of
        // 4.
        int scrollOutof = Enum.GetValues(typeof(AncientTrialsScrollChestType)).Length;

        // When no controller is given, every local player controller receives the prompt.
        if (playerController) {
            PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();

            if (playerControllerUI) {
                playerControllerUI.PromptCounter(scrollCounterData, scrollCount, scrollOutof);
            }
        }
        else {
            UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers((localPlayerController) => {
                PlayerControllerUI playerControllerUI = localPlayerController.GetPlayerControllerUI();

                if (playerControllerUI) {
                    playerControllerUI.PromptCounter(scrollCounterData, scrollCount, scrollOutof);
                }
            });
        }
    }

    public bool HasPostCompletedTrials()
    {
        return data.bPostCompletedTrials;
    }

    public bool HasCompletedTrials()
    {
        return data.bHasCompletedTheTrials;
    }

    public bool HasDeliveredHat()
    {
        return data.bHasDeliveredHat;
    }

    public bool HasPlayedAllScrollsDelivered()
    {
        return data.bHasAllScrollsDeliveredPlayed;
    }

    public bool HasIntroPlayed()
    {
        return data.bIntro;
    }

    public int GetDeliveredScrollsCount()
    {
        int deliveredScrollsCount = 0;

        foreach (AncientTrialsScrollChestType scroll in Enum.GetValues(typeof(AncientTrialsScrollChestType))) {
            // Counts scrolls that are both found and delivered.
            if (IsScrollFound(scroll) && IsScrollDelivered(scroll)) {
                deliveredScrollsCount++;
            }
        }

        return deliveredScrollsCount;
    }

    public int GetScrollsCollectedCount()
    {
        int scrollsCollectedCount = 0;

        foreach (AncientTrialsScrollChestType scroll in Enum.GetValues(typeof(AncientTrialsScrollChestType))) {
            if(IsScrollFound(scroll)) {
                scrollsCollectedCount++;
            }
        }

        return scrollsCollectedCount;
    }

    public AncientTrialsScrollChestType[] GetAllUndeliveriedScrolls()
    {
        List<AncientTrialsScrollChestType> undeliveredScrolls = new List<AncientTrialsScrollChestType>();

        foreach (AncientTrialsScrollChestType scroll in Enum.GetValues(typeof(AncientTrialsScrollChestType))) {
            if (IsScrollFound(scroll) && !IsScrollDelivered(scroll)) {
                undeliveredScrolls.Add(scroll);
            }
        }

        return undeliveredScrolls.ToArray();
    }

    public bool HasFoundAllScrolls()
    {
        foreach (AncientTrialsScrollChestType scroll in Enum.GetValues(typeof(AncientTrialsScrollChestType))) {
            if (!IsScrollFound(scroll)) {
                return false;
            }
        }

        return true;
    }

    public bool HasDeliveredAllScrolls()
    {
        foreach (AncientTrialsScrollChestType scroll in Enum.GetValues(typeof(AncientTrialsScrollChestType))) {
            // Tests only the delivered bits; SetScrollDelivered in the data does not set a bit for
            // a scroll that has not been found.
            if (!IsScrollDelivered(scroll)) {
                return false;
            }
        }

        return true;
    }

    public bool IsScrollFound(AncientTrialsScrollChestType scroll)
    {
        return data.IsScrollFound(scroll);
    }

    public void SetScrollFound(AncientTrialsScrollChestType scroll, bool bFound)
    {
        // Only real changes pass, so the event, the counter prompt and the save are skipped when
        // the state already matches.
        if (data.IsScrollFound(scroll) != bFound) {
            data.SetScrollFound(scroll, bFound);
            onScrollsFoundChanged?.Invoke(scroll, bFound);

            PromptScrollsCounter();

            SaveMission();
        }
    }

    public bool IsScrollDelivered(AncientTrialsScrollChestType scroll)
    {
        return data.IsScrollDelivered(scroll);
    }

    public void SetScrollDelivered(AncientTrialsScrollChestType scroll, bool bDelivered)
    {
        if (data.IsScrollDelivered(scroll) != bDelivered) {
            // The event and save follow the data call regardless of its outcome. For a scroll that
            // has not been found, the data stays unchanged and an error is logged.
            data.SetScrollDelivered(scroll, bDelivered);
            onScrollsDeliveredChanged?.Invoke(scroll, bDelivered);

            SaveMission();
        }
    }

    public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
    {
        base.GetMissionTasks(outMissionTasks);

        // Tasks appear in stages: scrolls after the intro, then the hat once every delivered bit
        // is set, then the trials once the hat is delivered. The hat stage is gated on the
        // delivered bits, not on the all-delivered flag that the icons use.
        if (HasIntroPlayed()) {
            outMissionTasks.Add(
                new WorldMissionTask(
                    scrollsTask,
                    false,
                    HasDeliveredAllScrolls(),
                    GetDeliveredScrollsCount()));

            if (HasDeliveredAllScrolls()) {
                outMissionTasks.Add(
                    new WorldMissionTask(
                        hatTask,
                        false,
                        HasDeliveredHat()));
            }

            if (HasDeliveredHat()) {
                outMissionTasks.Add(
                    new WorldMissionTask(
                        trialsTask,
                        false,
                        HasCompletedTrials()));
            }
        }
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }
}
