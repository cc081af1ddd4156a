/*
 * Plays the post-trials dialog when a local player is at the trigger after the ancient trials are
 * complete. At network start, local players already inside the trigger are handled first, and
 * later entries come from the enter event. A single coroutine waits for the player's controller,
 * gathers the controllers in the radius, runs the camera focus and the dialog, calls
 * PostCompleteTrials on the mission and ends the cutscene.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionPostTrials : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField]
    private PlayerControllersRadius controllersRadius;

    [SerializeField]
    private MissionDialogScriptableObject postTrialsDialog;

    [SerializeField]
    private CameraFocusTransition guyCameraFocus;

    private Coroutine cutsceneCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (characterTrigger)
        {
            // Players already overlapping would raise no enter event, so they are handled before
            // subscribing.
            List<PlayerCharacter> overlapping = characterTrigger.GetOverlappingLocalPlayers();
            for(int i = 0; i < overlapping.Count; i++)
            {
                OnLocalPlayerEntered(overlapping[i]);
            }
            characterTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
        }
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        // Only one cutscene runs at a time, and nothing happens without a radius to collect
        // controllers from.
        if(cutsceneCoroutine != null || !controllersRadius)
        {
            return;
        }

        WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        if (mission && mission.HasCompletedTrials())
        {
            cutsceneCoroutine = StartCoroutine(PlayCutscene(playerCharacter));
        }
    }

    private IEnumerator PlayCutscene(PlayerCharacter playerCharacter)
    {
        // Waits one frame at a time until the character has a controller, or until the character
        // reference no longer holds an object.
        while(playerCharacter && !playerCharacter.GetPlayerController())
        {
            yield return null;
        }

        PlayerController firstController = playerCharacter.GetPlayerController();

        List<PlayerController> controllers = controllersRadius.GetPlayerControllers(true, null);
        // Adds the entering player's controller even if it is outside the radius.
        if(!controllers.Contains(firstController))
        {
            controllers.Add(firstController);
        }

        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

        if (controllers.Count > 0)
        {
            if (guyCameraFocus)
            {
                yield return guyCameraFocus.SetToCamera(controllers, true);
            }

            if (postTrialsDialog)
            {
                yield return postTrialsDialog.PlayDialogLocally(controllers, null);
            }

            WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
            if (mission)
            {
                // The trials are marked post-complete only after the camera focus and the dialog
                // have finished.
                mission.PostCompleteTrials();
            }
        }

        // The cutscene is ended for the same list it was started with.
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

        cutsceneCoroutine = null;
    }
}
