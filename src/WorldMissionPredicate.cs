/*
 * Returns true unless a listed mission is not completed in the save data, or a listed mission is
 * not active in WorldMissionManager. Each entry is parsed as a GUID string. A missing
 * SaveGameManager, save data, WorldMissionManager or array skips the checks that depend on it, so
 * the result falls back to true.
 */
using System;
using UnityEngine;

public class WorldMissionPredicate : PredicateComponent
{
    [SerializeField]
    [WorldMission]
    private string[] missionsCompleted;

    [SerializeField]
    [WorldMission]
    private string[] missionsActive;

    public override bool IsTrue()
    {
        if (SaveGameManager.Instance)
        {
            SaveMissionData saveMissionData = SaveGameManager.Instance.GetSaveMissionData();
            if (saveMissionData != null)
            {
                if (missionsCompleted != null)
                {
                    // Every entry must pass, and the first failure returns false without checking
                    // the rest.
                    for (int i = 0; i < missionsCompleted.Length; i++)
                    {
                        // Guid.Parse throws a FormatException on a malformed entry instead of
                        // returning false.
                        if (!saveMissionData.IsCompleted(Guid.Parse(missionsCompleted[i])))
                        {
                            return false;
                        }
                    }
                }

                if (missionsActive != null)
                {
                    if (WorldMissionManager.Instance)
                    {
                        for (int i = 0; i < missionsActive.Length; i++)
                        {
                            if (!WorldMissionManager.Instance.IsMissionActive(Guid.Parse(missionsActive[i])))
                            {
                                return false;
                            }
                        }
                    }
                }
            }
        }
        return true;
    }
}
