/*
 * A mission with no save data; GetSaveData returns null.
 */
using UnityEngine;

public class WorldMissionNone : WorldMission
{
    public override WorldMissionSaveData GetSaveData()
    {
        return null;
    }
}
