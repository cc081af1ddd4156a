/*
 * Picks an archaeologist dialog from the progress of the first active ancient-trials mission, or
 * from whether the configured mission is completed, and plays it as a simple cutscene for the
 * interacting player. GetNextMissionDialog drives both availability and interaction, so the NPC
 * can be entered only when it has something to say. The scroll-mission dialog also passes a
 * per-index callback that moves the camera to the scroll clues and plays their lit-order
 * animation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AncientTrialArchaeologistMissionDialog : ActionInteract
{
    [WorldMission]
    [SerializeField]
    private string missionGUIDStr;
    [SerializeField]
    private CameraFocusLookAt cameraFocus;
    [SerializeField]
    private MissionDialogScriptableObject completedDialog;
    [SerializeField]
    private MissionDialogScriptableObject scrollMissionDialog;
    [SerializeField]
    private MissionDialogScriptableObject findingHatDialog;
    [SerializeField]
    private MissionDialogScriptableObject deliveredAllScrollsDialog;
    [SerializeField]
    private MissionDialogScriptableObject deliveredHatScrollsDialog;
    [SerializeField]
    private CameraFocusLookAt scrollCluesCamera;
    [SerializeField]
    private string scrollCluesGUIDStr;

    /// <summary>
    /// Every dialog runs with only the interacting player in the list; playedDialogIndex, when
    /// given, is passed through unchanged.
    /// </summary>
    private IEnumerator PlayDialog(PlayerController playerController, MissionDialogScriptableObject dialog,
        CameraFocusTransition startCameraFocus, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
    {
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController>() { playerController }, startCameraFocus, dialog, playedDialogIndex);
    }

    protected override void OnInteract(PlayerController playerController)
    {
        MissionDialogScriptableObject nextMissionDialog = GetNextMissionDialog(); 
        if (nextMissionDialog)
        {
            // A reference comparison picks out the scroll dialog, the only one that gets the clue
            // callback.
            if (nextMissionDialog == scrollMissionDialog)
            {
                StartCoroutine(PlayDialog(playerController, nextMissionDialog, this.cameraFocus, OnScrollMissionDialogIndexPlayed));
            }
            else
            {
                StartCoroutine(PlayDialog(playerController, nextMissionDialog, this.cameraFocus));
            }
        }
    }

    private IEnumerator OnScrollMissionDialogIndexPlayed(int dialogIndex, List<PlayerController> playerControllers)
    {
        // Only dialog index 2 starts the clue sequence; every other index returns at once. The
        // camera transition is awaited before the clue animation starts.
        if (dialogIndex == 2)
        {
            if (scrollCluesCamera)
            {
                yield return scrollCluesCamera.SetToCamera(playerControllers, true);
            }

            AncientTrialMissionScrollClues scrollClues = GetScrollClues();
            if (scrollClues)
            {
                yield return scrollClues.LitOrderAnimation();
            }
        }
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController) && GetNextMissionDialog();
    }

    /// <summary>
    /// Progress is checked from the latest stage to the earliest, so a later flag wins even if
    /// earlier ones are also set: a mission with the intro played and the hat delivered returns
    /// deliveredHatScrollsDialog. The result is null for an active mission with no flags set, or
    /// with no active mission when the GUID does not parse or that mission is not completed.
    /// </summary>
    public MissionDialogScriptableObject GetNextMissionDialog()
    {
        WorldMissionWobblyIslandAncientTrials activeMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        if (activeMission)
        {
            if (activeMission.HasDeliveredHat())
            {
                return deliveredHatScrollsDialog;
            }
            else if (activeMission.HasPlayedAllScrollsDelivered())
            {
                return findingHatDialog;
            }
            else if (activeMission.HasDeliveredAllScrolls())
            {
                return deliveredAllScrollsDialog;
            }
            else if (activeMission.HasIntroPlayed())
            {
                return scrollMissionDialog;
            }
        }
        else if(Guid.TryParse(missionGUIDStr, out Guid missionGUID) && UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
        {
            return completedDialog;
        }

        return null;
    }

    /// <summary>
    /// Parses scrollCluesGUIDStr and takes the first registered GUIDComponent. Returns null if
    /// parsing fails, no component is found, or it has no AncientTrialMissionScrollClues.
    /// </summary>
    private AncientTrialMissionScrollClues GetScrollClues()
    {
        if (Guid.TryParse(scrollCluesGUIDStr, out Guid missionGUID))
        {
            GUIDComponent comp = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(missionGUID);
            if (comp)
            {
                return comp.GetComponent<AncientTrialMissionScrollClues>();
            }
        }

        return null;
    }
}
