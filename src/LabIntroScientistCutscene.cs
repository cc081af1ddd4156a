/*
 * Runs a one-time intro cutscene when a local player enters this trigger while the find-scientists
 * mission is active and its intro has not been played. OnLocalPlayerEnter gathers the local
 * players within localPlayerRadius and starts PlayDialog. PlayDialog points their cameras at the
 * scientist, plays the intro dialog with OnPlayedDialogIndex as a per-line hook, returns the
 * cameras to the players and marks the intro as played on the mission. The isPlayingIntro flag is
 * shared by the entry check, the coroutine and OnDisable so that runs do not overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LabIntroScientistCutscene : WobblyPlayerCharacterTrigger
{
    /// <summary>
    /// The mission GUID is kept as a string, and a value that does not parse makes
    /// OnLocalPlayerEnter do nothing.
    /// </summary>
    [SerializeField, WorldMission] private string findScientistMissionGUIDStr;
    [SerializeField] private MissionDialogScriptableObject introDialog;
    [SerializeField] private CameraFocusLookAt cameraScientist;
    [SerializeField] private CameraFocusLookAt cameraShrinkMachine;
    /// <summary>
    /// Radius in world units around this trigger's position that decides which local players take
    /// part; the scene gizmo draws it.
    /// </summary>
    [SerializeField] private float localPlayerRadius = 10.0f;

    private bool isPlayingIntro;

    private void OnDisable()
    {
        // Disabling stops the intro coroutine, so the intro may start again on the next entry.
        isPlayingIntro = false;
    }

    protected override void OnLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnLocalPlayerEnter(playerCharacter);

        // TryParse is used so that an empty or malformed GUID string skips the cutscene instead of
        // throwing.
        if (Guid.TryParse(findScientistMissionGUIDStr, out Guid guid))
        {
            // The pattern test also fails when no mission with this GUID is active or it is
            // another type, so the cutscene only runs during this mission.
            if (WorldMissionManager.Instance.GetActiveMission(guid) is WorldMissionWobblyIslandFindScientists mission)
            {
                // HasPlayedIntro is only set after the whole coroutine ends, so isPlayingIntro keeps
                // a re-entry during the dialog from starting it again.
                if (mission && mission.HasPlayedIntro() == false && !isPlayingIntro)
                {
                    List<PlayerController> nearByControllers = new List<PlayerController>();

                    // Only local players are checked, because each one's camera is steered during
                    // the cutscene.
                    List<PlayerController> localPlayerControllers = GameInstance.Instance.GetLocalPlayerControllers();
                    for (int i = 0; i < localPlayerControllers.Count; i++)
                    {
                        Transform playerTransform = localPlayerControllers[i].GetPlayerTransform();
                        if (playerTransform)
                        {
                            // The test is strict: with the default radius of 10, a player exactly
                            // 10 units away is left out.
                            if (Vector3.Distance(transform.position, playerTransform.position) < localPlayerRadius)
                            {
                                nearByControllers.Add(localPlayerControllers[i]);
                            }
                        }
                    }


                    // If no local player is near, nothing starts and the next entry checks again.
                    if (nearByControllers.Count > 0)
                    {
                        // Set before the coroutine starts; PlayDialog clears it at its end.
                        isPlayingIntro = true;
                        StartCoroutine(PlayDialog(mission, nearByControllers));
                    }
                }
            }
        }
    }

    private IEnumerator PlayDialog(WorldMissionWobblyIslandFindScientists mission, List<PlayerController> nearByControllers)
    {
        // Without an intro dialog no camera moves, but the mission is still marked as played
        // below.
        if (introDialog)
        {
            if (cameraScientist)
            {
                for (int i = 0; i < nearByControllers.Count; i++)
                {
                    if (nearByControllers[i])
                    {
                        nearByControllers[i].SetOwnerCameraFocus(cameraScientist, true);
                    }
                }

                // Waits for the scientist shot's own duration before the dialog begins.
                yield return new WaitForSeconds(cameraScientist.GetDuration());
            }

            // Passing OnPlayedDialogIndex lets the dialog run extra camera steps at chosen line
            // indices.
            yield return introDialog.PlayDialogLocally(nearByControllers, OnPlayedDialogIndex);

            // Returns every listed controller that still exists to the normal player camera.
            for (int i = 0; i < nearByControllers.Count; i++)
            {
                if (nearByControllers[i])
                {
                    nearByControllers[i].SetOwnerCameraFocusPlayer();
                }
            }

        }
        // This is what makes HasPlayedIntro true, so later entries skip the cutscene.
        if (mission)
        {
            mission.PlayedIntro();
        }
        isPlayingIntro = false;
    }

    /// <summary>
    /// Returns the camera step for one dialog index. Index 3 cuts to the shrink machine and index 4
    /// cuts back to the scientist, each waiting for its shot's duration. Any other index yields
    /// nothing.
    /// </summary>
    private IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> nearByControllers)
    {
        switch (dialogIndex)
        {
            case 3:
                {
                    if (cameraShrinkMachine)
                    {
                        for (int i = 0; i < nearByControllers.Count; i++)
                        {
                            if (nearByControllers[i])
                            {
                                nearByControllers[i].SetOwnerCameraFocus(cameraShrinkMachine, true);
                            }
                        }

                        yield return new WaitForSeconds(cameraShrinkMachine.GetDuration());
                    }
                }
                break;
            case 4:
                {
                    if (cameraScientist)
                    {
                        for (int i = 0; i < nearByControllers.Count; i++)
                        {
                            if (nearByControllers[i])
                            {
                                nearByControllers[i].SetOwnerCameraFocus(cameraScientist, true);
                            }
                        }

                        yield return new WaitForSeconds(cameraScientist.GetDuration());
                    }
                }
                break;

        }
    }

    /// <summary>
    /// Draws the participation radius in the editor.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, localPlayerRadius);
    }
}
