/*
 * Chooses the JellyMan's dialog from mission progress, always as a Normal dialog that does not
 * replace the previous one. The first match wins. The before-tutorial dialog plays while the
 * tutorial mission is incomplete. Next comes the after-mission dialog once the basement mission is
 * complete, then the active-mission dialog once the active basement mission's intro is done. The
 * after-tutorial dialog covers every other case.
 */
using UnityEngine;

public class JellyManNPCDialog : PlayerNPCDialogTrigger
{
    [SerializeField]
    private NPCDialogScriptableObject beforeTutorialDialog = null;
    [SerializeField]
    private NPCDialogScriptableObject afterTutorialDialog = null;
    [SerializeField]
    private NPCDialogScriptableObject afterMissionDialog = null;
    [SerializeField]
    private NPCDialogScriptableObject activeMissionDialog = null;
    [SerializeField, WorldMission]
    private string basementMission = null;
    [SerializeField, WorldMission]
    private string tutorialMission = null;

    public override void GetOverrideDialog(out NPCDialogScriptableObject dialog, out NPCDialogType dialogType, out bool bReplacePreviousDialog)
    {
        dialogType = NPCDialogType.Normal;
        bReplacePreviousDialog = false;

        // If the tutorial GUID does not parse, this check is skipped.
        if (System.Guid.TryParse(tutorialMission, out var guid) && !UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid))
        {
            dialog = beforeTutorialDialog;
            return;
        }

        if (System.Guid.TryParse(basementMission, out var guidBasement))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guidBasement))
            {
                dialog = afterMissionDialog;
                return;
            }

            // Returns null when no active basement mission matches, so the code falls through.
            var mission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandJellyManBasement>(guidBasement);

            if (mission && mission.HasCompletedBasementIntro())
            {
                dialog = activeMissionDialog;
                return;
            }
        }
            

        // Also reached when the basement GUID does not parse.
        dialog = afterTutorialDialog;
    }
}
