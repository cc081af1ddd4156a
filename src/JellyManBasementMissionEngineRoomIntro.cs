/*
 * Plays the engine room intro cutscene after the wheels are placed. When a local player enters the
 * trigger, and the active jelly basement mission has placed all wheels but not finished this
 * intro, a coroutine starts a cutscene for the players in the radius. It focuses the jelly man
 * camera and plays the intro dialog, cutting cameras at set dialog indices, then ends the cutscene
 * and marks the intro complete. The coroutine handle blocks a second start while one runs, and it
 * is cleared at the end so the trigger can start the intro again if it was not recorded.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;

public class JellyManBasementMissionEngineRoomIntro : HawkNetworkSubBehaviour
{

    [UnityEngine.SerializeField]
    private WobblyPlayerCharacterTrigger cutsceneTrigger;

    [UnityEngine.SerializeField]
    private PlayerControllersRadius cutsceneRadius;

    [UnityEngine.SerializeField]
    private MissionDialogScriptableObject introDialog;

    [UnityEngine.SerializeField]
    private CameraFocusTransition jellyManCamera;
    
    [UnityEngine.SerializeField]
    private CameraFocusTransition startButtonCamera;

    [UnityEngine.SerializeField]
    private CameraFocusTransition controlsCamera;

    private UnityEngine.Coroutine introCoroutine;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        cutsceneTrigger.onLocalPlayerEnter += OnLocalPlayerEntered;
    }

    private void OnLocalPlayerEntered(PlayerCharacter playerCharacter)
    {
        WorldMissionWobblyIslandJellyManBasement jellyManBasementMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
        if (jellyManBasementMission && !jellyManBasementMission.HasCompletedEngineRoomIntro() && jellyManBasementMission.HasPlacedAllWheels() && introCoroutine == null)
        {
            introCoroutine = StartCoroutine(Intro());
        }
    }

    private IEnumerator Intro()
    {
        if (cutsceneRadius)
        {
            List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
            
            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false, false);

            if (jellyManCamera)
            {
                yield return jellyManCamera.SetToCamera(controllers);
            }

            yield return introDialog.PlayDialogLocally(controllers, IntroDialogIndexPlayed);
            
            UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

            // The intro is recorded only if at least one player took part. With an empty list the
            // mission flag stays unset, and the next trigger entry retries the intro.
            if (controllers.Count > 0)
            {
                // Looked up again rather than reused from the trigger check, so the completion
                // goes to whichever mission is active after the dialog.
                WorldMissionWobblyIslandJellyManBasement jellyManBasementMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
                if (jellyManBasementMission)
                {
                    jellyManBasementMission.CompleteEngineRoomIntro();
                }
            }
        }

        introCoroutine = null;
    }

    private IEnumerator IntroDialogIndexPlayed(int dialogPlayed, List<PlayerController> controllers)
    {
        // Called by the dialog as each line index plays: 2 cuts to the start button, 3 to the
        // controls and 4 back to the jelly man. Any other index keeps the current camera.
        switch (dialogPlayed)
        {
            case 2:
                if (startButtonCamera)
                {
                    yield return startButtonCamera.SetToCamera(controllers);
                }
                break;
            case 3:
                if (controlsCamera)
                {
                    yield return controlsCamera.SetToCamera(controllers);
                }
                break;
            case 4:
                if (jellyManCamera)
                {
                    yield return jellyManCamera.SetToCamera(controllers);
                }
                break;
        }
    }
}
