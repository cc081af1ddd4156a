/*
 * Tracks a three-step observatory mission as saved flags: intro played, correct codes found, and
 * delivered. Each On method sets its flag once, saves, and raises onUpdated; delivery also
 * completes the mission. OnMissionCheck restarts the mission once the intro is recorded and shows
 * one minimap icon per open stage: the alien-code icon between intro and codes, and the
 * coordinates icon between codes and delivery. GetMissionTasks reveals the tasks in the same
 * order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

/// <summary>
/// Observatory mission for "missing signal" on wobbly islands
/// </summary>
[Serializable]
public class WorldMissionWobblyIslandObservatoryData : WorldMissionSaveData
{
    public bool bIntro = false;
    public bool bCorrectCodes = false;
    public bool bDelivered = false;
}

public class WorldMissionWobblyIslandObservatory : WorldMission
{
    /// <summary>
    /// Raised after each step is first recorded, passing this mission so listeners can query its
    /// Has methods.
    /// </summary>
    public System.Action<WorldMissionWobblyIslandObservatory> onUpdated;

    [SerializeField]
    private MinimapIcon alienCode_MinimapIcon = null;
    [SerializeField]
    private MinimapIcon coords_MinimapIcon = null;

    private WorldMissionWobblyIslandObservatoryData data = new WorldMissionWobblyIslandObservatoryData();

    [SerializeField]
    private LocalizedString taskAlienCode;
    [SerializeField]
    private LocalizedString taskCoordinates;

    protected override void Awake()
    {
        base.Awake();
        if (alienCode_MinimapIcon)
            alienCode_MinimapIcon.SetGlobalVisible(false);

        if (coords_MinimapIcon)
            coords_MinimapIcon.SetGlobalVisible(false);
    }

    /// <summary>
    /// Both icons are hidden once delivered, and both stay hidden before the intro.
    /// </summary>
    protected override void OnMissionCheck()
    {
        base.OnMissionCheck();

        if (data.bIntro)
        {
            StartMissionIfNotAlready(true);
        }

        // Each icon is null-checked separately, so one can be left unassigned.
        if (alienCode_MinimapIcon)
        {
            if (data.bIntro && !data.bCorrectCodes)
            {
                alienCode_MinimapIcon.SetGlobalVisible(true);
            }
            else
            {
                alienCode_MinimapIcon.SetGlobalVisible(false);
            }
        }

        if (coords_MinimapIcon)
        {
            if (data.bIntro && data.bCorrectCodes && !data.bDelivered)
            {
                coords_MinimapIcon.SetGlobalVisible(true);
            }
            else
            {
                coords_MinimapIcon.SetGlobalVisible(false);
            }
        }
    }

    public void OnPlayedIntro()
    {
        // This will be called when the intro dialog to this mission has played
        if (data.bIntro)
            return;

        data.bIntro = true;
        SaveMission();
        onUpdated?.Invoke(this);
        StartMissionIfNotAlready(true);
    }

    public void OnCorrectCodes()
    {
        // This will be called when player finds/gets the correct codes - next objective is to figure out which buoy to sail to
        if (data.bCorrectCodes)
            return;

        data.bCorrectCodes = true;
        SaveMission();
        onUpdated?.Invoke(this);
    }

    public void OnDelivered()
    {
        // This will be called when player delivers codes or have made the signal happen
        if (data.bDelivered)
            return;

        data.bDelivered = true;
        SaveMission();
        // Completes the mission before listeners are notified, so onUpdated handlers already see
        // it completed.
        CompleteMission(false);
        onUpdated?.Invoke(this);
    }

    /// <summary>
    /// The coordinates task appears only after the codes are done, and both appear only after the
    /// intro.
    /// </summary>
    public override void GetMissionTasks(List<WorldMissionTask> outMissionTasks)
    {
        base.GetMissionTasks(outMissionTasks);

        if(HasPlayedIntro())
        {
            outMissionTasks.Add(new WorldMissionTask(taskAlienCode, false, HasDoneCorrectCodes()));

            if (HasDoneCorrectCodes())
            {
                outMissionTasks.Add(new WorldMissionTask(taskCoordinates, false, HasDelivered()));
            }
        }
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    public bool HasDelivered()
    {
        return data.bDelivered;
    }

    public bool HasPlayedIntro()
    {
        return data.bIntro;
    }

    public bool HasDoneCorrectCodes()
    {
        return data.bCorrectCodes;
    }
}
