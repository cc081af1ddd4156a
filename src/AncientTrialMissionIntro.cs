/*
 * Plays the mission intro the first time a local player enters its trigger while the intro has not
 * been played. Controllers in the radius that are already in a cutscene are dropped. The others
 * enter the cutscene, have their current camera focus saved and are switched to the intro camera.
 * After the camera duration, the dialog plays; its per-step callback cuts between cameras, lights
 * the scroll clue order and plays the key animation. The intro is then marked played if any
 * controller took part, each saved focus is restored and each cutscene is stopped.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionIntro : HawkNetworkSubBehaviour
{
    [SerializeField]
    private WobblyPlayerCharacterTrigger introTrigger;

    [SerializeField]
    private PlayerControllersRadius controllersRadius;

    [SerializeField]
    private MissionDialogScriptableObject introMissionDialog;

    [SerializeField]
    private CameraFocusLookAt introCamera;

    [SerializeField]
    private CameraFocusLookAt wallCarvingsCamera;

    [SerializeField]
    private CameraFocusLookAt scrollCluesCamera;

    [SerializeField]
    private CameraFocusLookAt chestCamera;

    [SerializeField]
    private CameraFocusLookAt doorCamera;

    /// <summary>
    /// GUID string of the GUIDComponent whose object carries the scroll clues; it is parsed on
    /// every lookup.
    /// </summary>
    [SerializeField]
    private string scrollCluesGUIDStr;

    [SerializeField]
    private Animator keyAnimator;

    private Coroutine cutscene;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (introTrigger)
        {
            introTrigger.onFirstLocalPlayerEnter += OnIntroTriggerEnter;
        }
    }

    private void OnIntroTriggerEnter(PlayerCharacter character)
    {
        WorldMissionWobblyIslandAncientTrials missionFirst = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
        if (missionFirst && controllersRadius && (!missionFirst.HasIntroPlayed()))
        {
            List<PlayerController> controllers = controllersRadius.GetPlayerControllers(true, null);
            // Nothing starts if no controller is in range or an intro is already running.
            if(controllers.Count > 0 && cutscene == null)
            {
                cutscene = StartCoroutine(PlayIntro(controllers));
            }
        }
    }

    private IEnumerator PlayIntro(List<PlayerController> localControllers)
    {
        Dictionary<PlayerController, CameraFocus> previousCameras = new Dictionary<PlayerController, CameraFocus>();
        // The loop runs backwards so RemoveAt does not skip entries; with [A, B], removing B at
        // index 1 still leaves A to be handled at index 0.
        for (int i = localControllers.Count - 1; i >= 0; i--)
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(localControllers[i]))
            {
                localControllers.RemoveAt(i);
                continue;
            }

            UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, localControllers[i], false, false);

            CameraFocus previousFocus = localControllers[i].GetCurrentCameraFocus();
            if (previousFocus)
            {
                // Only controllers that had a focus are restored later; the others keep whatever
                // camera they end up on.
                previousCameras.Add(localControllers[i], previousFocus);
            }
        }

        for (int i = 0; i < localControllers.Count; i++)
        {
            localControllers[i].SetOwnerCameraFocus(introCamera, true);
        }

        if (introCamera)
        {
            yield return new WaitForSeconds(introCamera.GetDuration());
        }

        if (introMissionDialog)
        {
            yield return introMissionDialog.PlayDialogLocally(localControllers, OnPlayedIntroDialogIndex); 
        }

        // If every controller was already in another cutscene, the list is empty and the intro
        // stays unplayed.
        if (localControllers.Count > 0)
        {
            WorldMissionWobblyIslandAncientTrials mission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
            if (mission)
            {
                mission.PlayedIntro();
            }
        }

        // Each controller gets its saved focus back before its cutscene is stopped.
        for (int i = localControllers.Count - 1; i >= 0; i--)
        {
            CameraFocus oldFocus;
            if(previousCameras.TryGetValue(localControllers[i], out oldFocus))
            {
                localControllers[i].SetOwnerCameraFocus(oldFocus, true);
            }
            UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, localControllers[i]);
        }

        cutscene = null;
    }

    private IEnumerator OnPlayedIntroDialogIndex(int dialogIndex, List<PlayerController> controllers)
    {
        // Steps that are not listed change nothing; steps 4, 6 and 11 return to the intro camera.
        switch (dialogIndex)
        {
            case 3: // Door
                if (doorCamera)
                {
                    yield return doorCamera.SetToCamera(controllers, true);
                }
                break;
            case 4:
                if (introCamera)
                {
                    yield return introCamera.SetToCamera(controllers, true);
                }
                break;
            case 5: // Carvings
                if (wallCarvingsCamera)
                {
                    yield return wallCarvingsCamera.SetToCamera(controllers, true);
                }
                break;
            case 6:
                if (introCamera)
                {
                    yield return introCamera.SetToCamera(controllers, true);
                }
                break;
            case 8: // Wall Clues
                if (scrollCluesCamera)
                {
                    yield return scrollCluesCamera.SetToCamera(controllers, true);
                }

                AncientTrialMissionScrollClues scrollClues = GetScrollClues();
                if (scrollClues)
                {
                    yield return scrollClues.LitOrderAnimation();
                }
                break;
            case 9: // Chest
                if (chestCamera)
                {
                    yield return chestCamera.SetToCamera(controllers, true);
                }
                break;
            case 11:
                if (introCamera)
                {
                    yield return introCamera.SetToCamera(controllers, true);
                }

                if (keyAnimator)
                {
                    keyAnimator.Play("Cutscene");
                    // Waits one frame after Play so the clip info read next reflects the cutscene
                    // state.
                    yield return null;
                    AnimatorClipInfo[] clipInfos = keyAnimator.GetCurrentAnimatorClipInfo(0);
                    if (clipInfos.Length > 0)
                    {
                        float clipLength = clipInfos[0].clip.length;
                        // The wait matches the first clip's length, for example 2.5 seconds for a
                        // 2.5 second clip; if no clip is reported, there is no wait.
                        yield return new WaitForSeconds(clipLength);
                    }
                }
                break;
            default:
                break;
        }
    }

    private AncientTrialMissionScrollClues GetScrollClues()
    {
        System.Guid guid;
        if (System.Guid.TryParse(scrollCluesGUIDStr, out guid))
        {
            // Uses the first component registered under the GUID; null is returned if the string
            // does not parse or no component is found.
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
            if (guidComponent)
            {
                return guidComponent.GetComponent<AncientTrialMissionScrollClues>();
            }
        }

        return null;
    }
}
