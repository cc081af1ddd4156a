/*
 * Chooses what an NPC says based on the super yacht fishing mission's progress. A completed
 * mission, or an active one whose fish are all found and whose cutscene has played, gives the
 * all-collected dialog. If the fish are found but the cutscene has not played, it runs the
 * cutscene for every player in a radius. Otherwise the not-collected dialog plays, and nothing
 * happens when the mission is neither active nor completed or the GUID fails to parse.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SuperYachtFishingNPCDialogInteract : ActionInteract
{
    [SerializeField] private MissionDialogScriptableObject notCollectedAllFishDialog;
    [SerializeField] private MissionDialogScriptableObject collectedAllFishDialog;
    [SerializeField] private MissionDialogScriptableObject collectedAllFishDialogCutscene;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private CameraFocusTransition chartCameraFocus;
    [SerializeField, WorldMission] private string superYachtMissionGuidStr;

    [SerializeField] private PlayerControllersRadius cutsceneRadius;
    
    protected override void OnInteract(PlayerController playerController)
    {
        if (System.Guid.TryParse(superYachtMissionGuidStr, out System.Guid superYachtMissionGuid))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(superYachtMissionGuid))
            {
                StartCoroutine(Dialog(playerController, collectedAllFishDialog));
            }
            else
            {
                WorldMissionWobblyIslandFishingSuperYacht activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandFishingSuperYacht>(superYachtMissionGuid);
                if (activeMission)
                {
                    if (activeMission.HasCompletedFoundAllFishes() && !activeMission.HasCompletedFoundAllFishesCutscene())
                    {
                        // Play cutscene.
                        StartCoroutine(Cutscene(activeMission));
                    }
                    else if (activeMission.HasCompletedFoundAllFishes())
                    {
                        StartCoroutine(Dialog(playerController, collectedAllFishDialog));
                    }
                    else
                    {
                        StartCoroutine(Dialog(playerController, notCollectedAllFishDialog));
                    }
                }
            }
        }
    }

    private IEnumerator Cutscene(WorldMissionWobblyIslandFishingSuperYacht mission)
    {
        // Players inside the radius are gathered once; the same list is used for the whole
        // cutscene, including its end.
        List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers();
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers);
        
        if (cameraFocus)
        {
            yield return cameraFocus.SetToCamera(controllers);
        }

        if (collectedAllFishDialogCutscene)
        {
            // The callback runs with each dialog index so cameras can change partway through.
            yield return collectedAllFishDialogCutscene.PlayDialogLocally(controllers, CutsceneDialogPlayedIndex);
        }

        // The cutscene is only marked done if a player watched it and the mission still exists, so
        // an empty radius lets it play again later.
        if (controllers.Count > 0 && mission)
        {
            mission.CompleteFoundAllFishesCutscene();
        }

        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);
    }

    /// <summary>
    /// Index 4 moves to the chart camera and index 5 back to the main focus; any other index does
    /// nothing.
    /// </summary>
    private IEnumerator CutsceneDialogPlayedIndex(int dialogIndex, List<PlayerController> controllers)
    {
        switch (dialogIndex)
        {
            case 4:
            {
                if (chartCameraFocus)
                {
                    yield return chartCameraFocus.SetToCamera(controllers);
                }
                break;
            }
            case 5:
            {
                if (cameraFocus)
                {
                    yield return cameraFocus.SetToCamera(controllers);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Plays the dialog only for the player who interacted, using the main camera focus.
    /// </summary>
    private IEnumerator Dialog(PlayerController playerController, MissionDialogScriptableObject dialog)
    {
        WorldMissionManager instance = UnitySingleton<WorldMissionManager>.Instance;

        yield return instance.PlaySimpleCutscene(this, new List<PlayerController> {playerController}, cameraFocus, dialog);
    }
}
