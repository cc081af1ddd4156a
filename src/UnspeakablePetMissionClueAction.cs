/*
 * A dialog-camera interaction that can be entered only when the mission state allows it, and that
 * marks a mission state after its dialog plays. Entry needs the base check to pass and a parseable
 * mission GUID. A completed mission always allows entry; otherwise the active mission must be a
 * WorldMissionWobblyIslandUnspeakablePet with every listed required state completed.
 */
using System;
using System.Collections;
using UnityEngine;

public class UnspeakablePetMissionClueAction : ActionInteractMissionDialogCamera
{
    [SerializeField]
    private MissionUnspeakablePet[] requiredCompleted;

    [SerializeField]
    private MissionUnspeakablePet state = MissionUnspeakablePet.FirstClue;

    [SerializeField]
    [WorldMission]
    private string missionGUID;

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(missionGUID) &&
            Guid.TryParse(missionGUID, out Guid worldMissionGUID))
        {
            if (!UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(worldMissionGUID))
            {
                WorldMissionWobblyIslandUnspeakablePet mission =
                    UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(worldMissionGUID) as WorldMissionWobblyIslandUnspeakablePet;

                // If the active mission is missing or of another type, or requiredCompleted is
                // null, this falls through to false. An empty array allows entry.
                if (mission && requiredCompleted != null)
                {
                    for (int i = 0; i < requiredCompleted.Length; i++)
                    {
                        if (!mission.IsCompleted(requiredCompleted[i]))
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        return false;
    }

    protected override IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        yield return base.OnPostPlayedDialog(playerController);
        // After the dialog, sets the configured state (FirstClue by default) to true. It does
        // nothing if the mission is no longer active or is another type.
        if (Guid.TryParse(missionGUID, out Guid worldMissionGUID))
        {
            WorldMissionWobblyIslandUnspeakablePet mission =
            UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(worldMissionGUID) as WorldMissionWobblyIslandUnspeakablePet;
            if (mission)
            {
                mission.Set(state, true);
            }
        }
    }
}
