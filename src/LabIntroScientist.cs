/*
 * Gives a scientist NPC an interaction whose dialog depends on the build-UFO world mission.
 * Players can interact only when GetDialog finds a dialog, and interacting plays it locally for
 * that player alone.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LabIntroScientist : ActionInteract
{
    [WorldMission]
    [SerializeField]
    private string buildUFOMissionGUIDStr;

    [SerializeField]
    private MissionDialogScriptableObject activeMissionDialog;
    [SerializeField]
    private MissionDialogScriptableObject completedMissionDialog;

    protected override void OnInteract(PlayerController playerController)
    {
        MissionDialogScriptableObject dialog = GetDialog();
        if (dialog)
        {
            // The coroutine runs on this component, so disabling or destroying it stops the
            // dialog.
            StartCoroutine(PlayDialog(dialog, playerController));
        }
    }

    private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController)
    {
        yield return dialog.PlayDialogLocally(new List<PlayerController>() { playerController }, null);
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
            return false;

        // Hides the interaction whenever GetDialog returns null, even if the base allows entry.
        return GetDialog() != null;
    }

    /// <summary>
    /// Returns completedMissionDialog when the active mission has collected the Keys part or the
    /// mission is completed. Returns activeMissionDialog while the mission is active without the
    /// Keys. Returns null if the GUID fails to parse, the manager is missing, or the mission is
    /// neither active nor completed.
    /// </summary>
    private MissionDialogScriptableObject GetDialog()
    {
        if (System.Guid.TryParse(buildUFOMissionGUIDStr, out System.Guid buildUFOGuid))
        {
            if (WorldMissionManager.Instance)
            {
                // The as cast yields null when the active mission has another type, which falls
                // through to the completed check.
                WorldMissionWobblyIslandBuildUFO activeMission = WorldMissionManager.Instance.GetActiveMission(buildUFOGuid) as WorldMissionWobblyIslandBuildUFO;
                if (activeMission)
                {
                    if (activeMission.HasCollected(MissionBuildUFOPart.Keys))
                    {
                        return completedMissionDialog;
                    }
                    return activeMissionDialog;
                }
                else
                {
                    if (WorldMissionManager.Instance.IsMissionCompleted(buildUFOGuid))
                    {
                        return completedMissionDialog;
                    }
                }
            }
        }

        return null;
    }
}
