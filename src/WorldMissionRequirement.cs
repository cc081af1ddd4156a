/*
 * Decides whether a mission may start. It returns false when this object's GUID equals the asking
 * mission's GUID, or when any listed mission is not completed according to WorldMissionManager. It
 * returns true otherwise, including when the save manager, mission manager, saved mission data or
 * list is missing.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class WorldMissionRequirement : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string[] missionsCompletedRequired;

    private GUIDComponent guidComponent;

    public bool HasMetRequirementsToStart(Guid fromGuid)
    {
        // The GUIDComponent is fetched on the first call and cached for later calls.
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }

        if (guidComponent && guidComponent.GetGUID() == fromGuid)
        {
            Debug.LogError("You cannot have a mission requirement which has the same guid as the mission itself");
            return false;
        }

        if (SaveGameManager.Instance)
        {
            WorldMissionManager missionManager = UnitySingleton<WorldMissionManager>.Instance;
            if (missionManager && SaveGameManager.Instance.GetSaveMissionData() != null && missionsCompletedRequired != null)
            {
                for (int i = 0; i < missionsCompletedRequired.Length; i++)
                {
                    // Guid.Parse throws on a malformed entry. The loop returns false at the first
                    // incomplete mission; for example, with two listed missions where the second
                    // is incomplete, it returns false on the second.
                    Guid missionRequiredGUID = Guid.Parse(missionsCompletedRequired[i]);
                    if (!missionManager.IsMissionCompleted(missionRequiredGUID))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }
}
