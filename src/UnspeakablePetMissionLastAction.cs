/*
 * The final dialog interaction for the mission. Entry follows the same rules as
 * UnspeakablePetMissionClueAction: the base check, a parseable GUID, and either a completed
 * mission or all required states done on the active mission. After the dialog's cutscene, it
 * starts the last-pet cutscene for players within playerRadius of this object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnspeakablePetMissionLastAction : ActionInteractMissionDialog
{
    [SerializeField]
    private MissionUnspeakablePet[] requiredCompleted;

    [SerializeField]
    [WorldMission]
    private string missionGUID;

    [SerializeField]
    private UnspeakablePetMissionLastPetCutscene cutscene;

    [SerializeField]
    private float playerRadius = 10.0f;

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

                // A null requiredCompleted or a mission of the wrong type denies entry, while an
                // empty array allows it.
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

    protected override IEnumerator OnPostCutscene(PlayerController playerController)
    {
        yield return base.OnPostCutscene(playerController);

        if (cutscene)
        {
            // Collects controllers within playerRadius (10 units by default). The cutscene ignores
            // this call if it is already playing.
            List<PlayerController> controllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, true);
            cutscene.StartCutscene(controllers);
        }
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.white;
        // Editor gizmo showing the radius used to gather players for the cutscene.
        Gizmos.DrawWireSphere(transform.position, playerRadius);
    }
}
