/*
 * Records once that the museum intro has played, saves that flag, and starts another mission whose
 * GUID string is set in the inspector. StartMuseum runs both from TriggerPlayedIntro and on
 * mission completion. It looks the target up among active missions, and does nothing if the string
 * does not parse or no active mission matches.
 */
using System;
using UnityEngine;

public class MissionWobblyIslandMuseumIntroData : WorldMissionSaveData
{
    public bool bIntroTriggered = false;
}

/// <summary>
/// Mission for starting the actual WobblyIslands mission triggered by museum dialog
/// </summary>
public class WorldMissionWobblyIslandMuseumIntro : WorldMission
{
    [SerializeField]
    [WorldMission()]
    private string startMissionGUIDStr = string.Empty;

    private MissionWobblyIslandMuseumIntroData data = new MissionWobblyIslandMuseumIntroData();

    protected override void OnCompleteMission(bool bPreviousCompleted)
    {
        base.OnCompleteMission(bPreviousCompleted);
        StartMuseum();
    }

    public void TriggerPlayedIntro()
    {
        if (data.bIntroTriggered)
            return;

        data.bIntroTriggered = true;
        SaveMission();
        StartMuseum();
    }

    private void StartMuseum()
    {
        if (Guid.TryParse(startMissionGUIDStr, out Guid guid))
        {
            var mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(guid);
            if(mission)
                mission.StartMissionIfNotAlready(true);
        }
    }

    public bool HasPlayedIntro()
    {
        return data.bIntroTriggered;
    }

    public override WorldMissionSaveData GetSaveData()
    {
        return data;
    }

    /// <summary>
    /// Returns false for this mission.
    /// </summary>
    public override bool IsToDoSupport() { return false; }
}
