/*
 * Blocks a mission from starting when any listed mission has already been completed today, as
 * reported by the daily-completed-missions component on the WorldMissionManager object. With no
 * manager or no list, it allows the start.
 */
using UnityEngine;

public class WorldMissionStartDailyRequirement : MonoBehaviour, IWorldMissionHasMetRequirementsToStart
{
    [SerializeField] private WorldMissionStartDailyRequirementData[] missionsMustNotBeCompletedToday;

    public bool HasMetRequirementsToStart(WorldMission mission)
    {
        if (UnitySingleton<WorldMissionManager>.Instance)
        {
            // The mission passed in is not consulted; only the listed GUIDs decide the result.
            WorldMissionManager_DailyCompletedMissions dailyCompletedMissions = UnitySingleton<WorldMissionManager>.GetRawInstance().GetComponent<WorldMissionManager_DailyCompletedMissions>();
            if (missionsMustNotBeCompletedToday != null)
            {
                for (int i = 0; i < missionsMustNotBeCompletedToday.Length; i++)
                {
                    if (dailyCompletedMissions.IsMissionCompletedToday(missionsMustNotBeCompletedToday[i].missionGuid))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }
}
