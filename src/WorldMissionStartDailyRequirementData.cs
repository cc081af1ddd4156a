/*
 * Serializable holder for one mission GUID string used by the daily start requirement.
 */
using System;
using UnityEngine;

[Serializable]
public class WorldMissionStartDailyRequirementData
{
    [WorldMission]
    public string missionGuid;
}
