/*
 * Drives a staged jelly-car mission whose progress is stored in one save-data object: basement
 * unlock and intro, wheels, engine, jellies to the house, jellies to the conveyor, car body and
 * steering wheel. Each step method checks its flag, sets it once, raises the matching Action and,
 * in most cases, calls SaveMission, so repeat calls do nothing. Two counters are compared against
 * RequiredJellyDeliveredCount instead of a flag. The Has/Is queries read the same data, and
 * OnMissionCheck and GetMissionTasks derive minimap icon visibility and the visible task list from
 * them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization;

/// <summary>
/// Mission for WobblyIslands. Handles all things for completing the jelly delivery events
/// </summary>
public class WorldMissionWobblyIslandJellyManBasement : WorldMission
{
    /// <summary>
    /// Target for both jelly counters, the house one and the conveyor one; the dev menu entries
    /// also loop this many times to fill a counter.
    /// </summary>
    public const int RequiredJellyDeliveredCount = 5;
    /// <summary>
    /// Each of these actions is raised only on the call that first sets its step, because every
    /// step method returns early once its flag is set.
    /// </summary>
    public System.Action onBasementUnlocked;
    public System.Action onBasementIntroCompleted;
    public System.Action onPlacedAllWheels;
    public System.Action onPlacedAllWheelsDialogPlayed;
    public System.Action onEngineRoomIntroPlayed;
    public System.Action onEnginePlaced;
    public System.Action onJelliesDelivered;
    public System.Action onJelliesDeliveredDialogPlayed;
    public System.Action onDeliveredJelliesConveyor;
    public System.Action onPostJellyDeliveredInConveyorCompleted;
    public System.Action onJellyCarBuilt;
    public System.Action onSteeringWheelPlaced;
    [SerializeField]
    private GameplayCounterPromptDisplayData jellyCounterData = null;
    [SerializeField]
    private AssetReference jellyCarCutscene = null;
    [SerializeField]
    private MinimapIcon helpJellyManMinimapIcon = null;
    [SerializeField]
    private MinimapIcon bringJelliesMinimapIcon = null;

    [SerializeField]
    private LocalizedString taskWheels;
    [SerializeField]
    private LocalizedString taskEngine;
    [SerializeField]
    private LocalizedString taskJellyToHouse;
    [SerializeField]
    private LocalizedString taskJellyToConveyerBelt;
    [SerializeField]
    private LocalizedString taskCarBody;
    [SerializeField]
    private LocalizedString taskSteeringWheel;

    /// <summary>
    /// Holds all progress; GetSaveData returns this same instance, so every flag and counter set
    /// below is what the mission exposes as its save data.
    /// </summary>
    private MissionJellyManBasementData data = new MissionJellyManBasementData();

    /// <summary>
    /// Non-null while the cutscene coroutine runs; PlayJellyCarCutscene uses it to refuse a second
    /// start and IsPlayingJellyCarCutscene reports it.
    /// </summary>
    private Coroutine jellyCarCutsceneCoroutine = null;

    /// <summary>
    /// Both icons start hidden; OnMissionCheck decides which one becomes visible from the saved
    /// progress.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        if(helpJellyManMinimapIcon)
            helpJellyManMinimapIcon.SetGlobalVisible(false);
        if (bringJelliesMinimapIcon)
            bringJelliesMinimapIcon.SetGlobalVisible(false);
    }

    /// <summary>
    /// Dev shortcuts go through the normal step methods, so their guards still apply; for example
    /// the house jelly entry changes nothing until the basement intro is complete.
    /// </summary>
    protected override void SetupDevMenu()
    {
        base.SetupDevMenu();
        AddDevComplete("Unlock Basement Door", UnlockBasement);
        AddDevComplete("Complete Basement Intro", CompleteBasementIntro);
        AddDevComplete("Placed All Wheels", PlacedAllWheels);
        AddDevComplete("Complete Placed All Wheels Post Dialog", PlacedWheelsDialogPlayed);
        AddDevComplete("Complete Engine Room Intro", CompleteEngineRoomIntro);
        AddDevComplete("Placed Engine", PlacedEngine);
        // Calling the increment five times from any starting count ends at exactly 5, because
        // calls after the target is reached are ignored.
        AddDevComplete("Jellies Delivered", () => { for (int i = 0; i < RequiredJellyDeliveredCount; i++) { IncrementJellyDeliveredCount(); } });
        AddDevComplete("Complete Jellies Basement Delivered Dialog", PlayedJellysDeliveredDialog);
        AddDevComplete("Jellies Delivered Conveyorbelt", () => { for (int i = 0; i < RequiredJellyDeliveredCount; i++) { IncrementJellyConveyorDeliveredCount(); } });
        AddDevComplete("Complete Jellies Delivered Conveyorbelt Dialog", CompletePostDeliveredJelliesConveyor);
        AddDevComplete("Built Jelly Car", CompleteBuiltJellyCar);
        AddDevComplete("Placed Steering Wheel", () => { PlacedSteeringWheel(); });
    }

    /// <summary>
    /// Restarts the mission when the intro is already recorded, such as after loading, then picks
    /// at most one visible icon from progress.
    /// </summary>
    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();
        if(HasCompletedBasementIntro())
        {
            StartMissionIfNotAlready(true);
        }

        // Example: engine placed with 3 of 5 house jellies shows only the bring-jellies icon; at 5
        // of 5 this is false and the else branch shows the help icon again.
        if (HasPlacedEngine() && !HasDeliveredJellys())
        {
            if(bringJelliesMinimapIcon)
                bringJelliesMinimapIcon.SetGlobalVisible(true);
            if (helpJellyManMinimapIcon)
                helpJellyManMinimapIcon.SetGlobalVisible(false);
        }
        else
        {
            if (HasCompletedBasementIntro())
            {
                if (bringJelliesMinimapIcon)
                    bringJelliesMinimapIcon.SetGlobalVisible(false);

                if (helpJellyManMinimapIcon)
                    helpJellyManMinimapIcon.SetGlobalVisible(true);
            }
            else
            {
                if (bringJelliesMinimapIcon)
                    bringJelliesMinimapIcon.SetGlobalVisible(false);
                if (helpJellyManMinimapIcon)
                    helpJellyManMinimapIcon.SetGlobalVisible(false);
            }
        }
    }

    public void PlacedWheelsDialogPlayed()
    {
        if (data.bPlacedWheelsDialogPlayed)
            return;

        data.bPlacedWheelsDialogPlayed = true;
        onPlacedAllWheelsDialogPlayed?.Invoke();
    }

    /// <summary>
    /// Skipped while a cutscene coroutine is running, and when the object is inactive, because
    /// Unity cannot start a coroutine on an inactive GameObject.
    /// </summary>
    public void PlayJellyCarCutscene()
    {
        if (jellyCarCutsceneCoroutine != null || !gameObject.activeInHierarchy)
            return;

        jellyCarCutsceneCoroutine = StartCoroutine(Cutscene_Enumerator());
    }

    /// <summary>
    /// Yields what PlayCutscene returns, then clears the handle so a later call can play the
    /// cutscene again.
    /// </summary>
    private System.Collections.IEnumerator Cutscene_Enumerator()
    {
        yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(jellyCarCutscene);
        jellyCarCutsceneCoroutine = null;
    }

    /// <summary>
    /// Ignored before the basement intro and once the target is reached, so the count never passes
    /// 5.
    /// </summary>
    public void IncrementJellyDeliveredCount()
    {
        if (!HasCompletedBasementIntro())
            return;

        if (!HasDeliveredJellys())
        {
            data.jellysDeliveredCount++;
            ShowJellyDeliveredCounter();
            // True only on the call that moves the count from 4 to 5, so onJelliesDelivered fires
            // once.
            if (HasDeliveredJellys())
            {
                onJelliesDelivered?.Invoke();
            }
            SaveMission();
        }
    }

    /// <summary>
    /// Shows the current house count out of 5 on every local player's UI, skipping players with no
    /// UI.
    /// </summary>
    public void ShowJellyDeliveredCounter()
    {
        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(x =>
        {
            var ui = x.GetPlayerControllerUI();
            if (ui)
            {
                ui.PromptCounter(jellyCounterData, data.jellysDeliveredCount, RequiredJellyDeliveredCount);
            }
        });
    }

    public void ShowJellyDeliveredConveyorCounter()
    {
        UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(x =>
        {
            var ui = x.GetPlayerControllerUI();
            if (ui)
            {
                ui.PromptCounter(jellyCounterData, data.jellysDeliveredInConveyor, RequiredJellyDeliveredCount);
            }
        });
    }

    /// <summary>
    /// Gated on the engine being placed, not on the house jellies. Unlike the house counter, the
    /// completion event fires before the counter prompt is shown.
    /// </summary>
    public void IncrementJellyConveyorDeliveredCount()
    {
        if (!HasPlacedEngine())
            return;

        if (!HasDeliveredJellysConveyor(0))
        {
            data.jellysDeliveredInConveyor++;
            if (HasDeliveredJellysConveyor(0))
            {
                onDeliveredJelliesConveyor?.Invoke();
            }
            ShowJellyDeliveredConveyorCounter();
            SaveMission();
        }
    }

    public void CompleteBuiltJellyCar()
    {
        if (data.bIsJellyCarBuilt)
            return;

        data.bIsJellyCarBuilt = true;
        onJellyCarBuilt?.Invoke();
        SaveMission();
    }

    /// <summary>
    /// Besides saving, this starts the mission, the same thing OnMissionCheck does for an already
    /// recorded intro.
    /// </summary>
    public void CompleteBasementIntro()
    {
        if (data.bBasementIntro)
            return;

        data.bBasementIntro = true;
        onBasementIntroCompleted?.Invoke();
        SaveMission();

        StartMissionIfNotAlready(true);
    }

    public void PlayedJellysDeliveredDialog()
    {
        if (data.bJellysDeliveredDialog)
            return;

        data.bJellysDeliveredDialog = true;
        onJelliesDeliveredDialogPlayed?.Invoke();
        SaveMission();
    }

    public void UnlockBasement()
    {
        if (data.bUnlockedBasement)
            return;

        data.bUnlockedBasement = true;
        onBasementUnlocked?.Invoke();
        SaveMission();
    }

    public void PlacedAllWheels()
    {
        if (data.bPlacedAllWheels)
            return;

        data.bPlacedAllWheels = true;
        onPlacedAllWheels?.Invoke();
        SaveMission();
    }

    public void CompleteEngineRoomIntro()
    {
        if (data.bEngineRoomIntro)
            return;

        data.bEngineRoomIntro = true;
        onEngineRoomIntroPlayed?.Invoke();
        SaveMission();
    }

    public void PlacedEngine()
    {
        if (data.bHasPlacedEngine)
            return;

        data.bHasPlacedEngine = true;
        onEnginePlaced?.Invoke();
        SaveMission();
    }

    public void PlacedSteeringWheel()
    {
        if (data.bHasPlacedSteeringWheel)
            return;

        data.bHasPlacedSteeringWheel = true;
        onSteeringWheelPlaced?.Invoke();
        SaveMission();
    }

    public void CompletePostDeliveredJelliesConveyor()
    {
        if (data.bPostJellyDeliveredInConveyorComplete)
            return;

        data.bPostJellyDeliveredInConveyorComplete = true;
        onPostJellyDeliveredInConveyorCompleted?.Invoke();
        SaveMission();
    }

    /// <summary>
    /// Each task is added only once the step before it is done, so the list grows in order.
    /// Example: engine placed and 3 jellies delivered gives wheels done, engine done, and
    /// jelly-to-house not done with count 3.
    /// </summary>
    public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
    {
        base.GetMissionTasks(outMissionTasks);

        if (HasCompletedBasementIntro())
        {
            outMissionTasks.Add(new WorldMissionTask(taskWheels, false, HasPlacedAllWheels()));

            if (HasPlacedAllWheels())
            {
                outMissionTasks.Add(new WorldMissionTask(taskEngine, false, HasPlacedEngine()));
            }

            if (HasPlacedEngine())
            {
                outMissionTasks.Add(new WorldMissionTask(taskJellyToHouse, false, HasDeliveredJellys(), data.jellysDeliveredCount));
            }

            if (HasDeliveredJellys())
            {
                outMissionTasks.Add(new WorldMissionTask(taskJellyToConveyerBelt, false, HasDeliveredJellysConveyor(), data.jellysDeliveredInConveyor));
            }

            if (HasDeliveredJellysConveyor())
            {
                outMissionTasks.Add(new WorldMissionTask(taskCarBody, false, IsJellyCarBuilt()));
            }

            if(IsJellyCarBuilt())
            {
                outMissionTasks.Add(new WorldMissionTask(taskSteeringWheel, false, HasPlacedSteeringWheel()));
            }
        }
    }

    // COMPLETIONS
    public bool HasCompletedPostDeliveredJelliesConveyor()
    {
        return data.bPostJellyDeliveredInConveyorComplete;
    }

    public bool HasPlacedWheelsDialogPlayed()
    {
        return data.bPlacedWheelsDialogPlayed;
    }

    public bool HasPlacedSteeringWheel()
    {
        return data.bHasPlacedSteeringWheel;
    }

    public bool HasPlacedEngine()
    {
        return data.bHasPlacedEngine;
    }

    public bool HasCompletedEngineRoomIntro()
    {
        return data.bEngineRoomIntro;
    }

    public bool HasUnlockedBasement()
    {
        return data.bUnlockedBasement;
    }

    public bool HasCompletedBasementIntro()
    {
        return data.bBasementIntro;
    }

    /// <summary>
    /// Uses &gt;=, so a count above the target still counts as delivered.
    /// </summary>
    public bool HasDeliveredJellys()
    {
        return data.jellysDeliveredCount >= RequiredJellyDeliveredCount;
    }

    /// <summary>
    /// The offset lets a caller ask whether that many more deliveries would reach the target; with
    /// 4 delivered and offset 1, 4 + 1 &gt;= 5 is true.
    /// </summary>
    public bool HasDeliveredJellysConveyor(int offset = 0)
    {
        return (data.jellysDeliveredInConveyor + offset) >= RequiredJellyDeliveredCount;
    }

    public bool HasPlayedJellysDeliveredDialog()
    {
        return data.bJellysDeliveredDialog;
    }

    public bool HasPlacedAllWheels()
    {
        return data.bPlacedAllWheels;
    }

    public bool IsJellyCarBuilt()
    {
        return data.bIsJellyCarBuilt;
    }

    public bool IsPlayingJellyCarCutscene()
    {
        return jellyCarCutsceneCoroutine != null;
    }

    /// <summary>
    /// Returns the live data object that the step methods change.
    /// </summary>
    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }
}
