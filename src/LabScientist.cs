/*
 * Acts as an interactable scientist in a find-scientists mission. OnInteract chooses a dialog by
 * the mission state and starts a per-player coroutine. That coroutine pauses gameplay input, steps
 * through the lines on the player's request, and then runs the post hook. The post hook marks the
 * scientist as found the first time, with a camera pan, before restoring input. IsAvaliableToEnter
 * only allows interaction while the mission is active or completed. playingDialogControllers stops
 * the same player from starting a second dialog while one is running.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;

public class LabScientist : ActionInteract
{
    [SerializeField]
    private FindScientistsType scientistType;

    [SerializeField]
    private MissionDialogScriptableObject foundDialog;

    [SerializeField]
    private MissionDialogScriptableObject alreadyFoundDialog;

    [SerializeField]
    private MissionDialogScriptableObject foundAllDialog;

    /// <summary>
    /// Parsed again on each use; if it does not parse, OnInteract does nothing and
    /// IsAvaliableToEnter returns false.
    /// </summary>
    [SerializeField, WorldMissionAttribute]
    private string findScientistMissionGuidStr;

    /// <summary>
    /// GUID of the object whose CameraFocusLookAt is panned to when this scientist is found.
    /// </summary>
    [SerializeField]
    private string cameraFocusGUIDStr;

    /// <summary>
    /// Holds the players whose dialog coroutine is currently running.
    /// </summary>
    private List<PlayerController> playingDialogControllers = new List<PlayerController>();

    /// <summary>
    /// While the mission is active, a found scientist gives alreadyFoundDialog and an unfound one
    /// gives foundDialog. Once the mission is completed it gives foundAllDialog, and in any other
    /// state nothing plays.
    /// </summary>
    protected override void OnInteract(PlayerController playerController)
    {
        // Check scientists mission
        if (Guid.TryParse(this.findScientistMissionGuidStr, out Guid findScientistMissionGUID) == false)
            return;

        // Still in progress 
        WorldMissionWobblyIslandFindScientists findScientistMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(findScientistMissionGUID) as WorldMissionWobblyIslandFindScientists;
        if (findScientistMission)
        {
            if (findScientistMission.HasFound(this.scientistType) == true)
            {
                PlayDialog(playerController, this.alreadyFoundDialog);
            }
            else
            {
                PlayDialog(playerController, this.foundDialog);
            }
        }
        // Completed 
        else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(findScientistMissionGUID) == true)
        {
            PlayDialog(playerController, this.foundAllDialog);
        }
    }

    private void PlayDialog(PlayerController playerController, MissionDialogScriptableObject dialogData)
    {
        StartCoroutine(PlayDialog_Enumerator(playerController, dialogData));
    }

    private IEnumerator PlayDialog_Enumerator(PlayerController playerController, MissionDialogScriptableObject dialogData)
    {
        // A repeated interaction during a running dialog exits at once, before anything is shown.
        if (this.playingDialogControllers.Contains(playerController))
            yield break;

        this.playingDialogControllers.Add(playerController);

        // Dialogue data
        int dialogIndex = 0;

        // Play the mission
        PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
        if (playerBasedUI)
        {
            UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
            if (missionCanvas)
            {
                MissionDialogData[] dialog = dialogData.GetDialogDatas();

                // Pre-play dialog (pause player)
                yield return OnPrePlayDialog(playerController);

                // Iterate over dialog
                while (dialog != null && dialogIndex < dialog.Length && playerController)
                {
                    // Each pass shows a line, runs the line hook, moves the index on and waits for
                    // a next request. For example, three lines mean three waits for input.
                    missionCanvas.ShowMissionDialog(dialog[dialogIndex], true);

                    // Dialog line played!
                    yield return OnDialogLinePlayed(playerController, dialogIndex);

                    dialogIndex++;

                    // Wait intil pressed
                    yield return new WaitUntil(() => {
                        return missionCanvas && missionCanvas.HasRequestedNextMissionDialog();
                    });
                }

                // Hide text!
                if (missionCanvas)
                {
                    missionCanvas.HideMissionDialog();
                }

                // Dialog has played!
                yield return OnPostPlayedDialog(playerController);

                // After the post hook has re-enabled input, input is disabled again for 0.1s
                // before being enabled once more.
                PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                if (playerControllerInputManager)
                {
                    playerControllerInputManager.DisableGameplayInput(this, true);
                }

                // Wait a bit before re-enabling
                yield return new WaitForSeconds(0.1f);

                // Enable input again
                if (playerControllerInputManager)
                {
                    playerControllerInputManager.EnableGameplayInput(this);
                }
            }
        }

        // Reached on every path that gets past the guard, including a missing UI, so the player
        // can start dialog again.
        this.playingDialogControllers.Remove(playerController);
    }

    /// <summary>
    /// Overridable hook that disables gameplay input before the first line; the matching enable
    /// happens in OnPostPlayedDialog.
    /// </summary>
    protected virtual IEnumerator OnPrePlayDialog(PlayerController playerController)
    {
        PlayerControllerInputManager playerControllerInputManager = playerController.GetComponent<PlayerControllerInputManager>();
        if (playerControllerInputManager)
        {
            playerControllerInputManager.DisableGameplayInput(this, true);
        }

        yield return null;
    }

    protected virtual IEnumerator OnDialogLinePlayed(PlayerController playerController, int dialogIndex)
    {
        yield return null;
    }

    /// <summary>
    /// The focus sequence runs only while the mission is active and this scientist is not yet
    /// found. It pans the camera, waits for smoothing, waits 1s, records the find, waits 2s and
    /// then returns the camera. Gameplay input is enabled afterward either way.
    /// </summary>
    protected virtual IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        // CHECK FOR CAMERA FOCUSING
        if (Guid.TryParse(this.findScientistMissionGuidStr, out Guid findScientistMissionGUID) == true)
        {
            WorldMissionWobblyIslandFindScientists worldMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(findScientistMissionGUID) as WorldMissionWobblyIslandFindScientists;
            if (worldMission && worldMission.HasFound(this.scientistType) == false)
            {
                if (Guid.TryParse(this.cameraFocusGUIDStr, out Guid cameraFocusGUID) == true)
                {
                    GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(cameraFocusGUID);
                    if (guidComponent)
                    {
                        CameraFocusLookAt cameraFocus = guidComponent.GetComponent<CameraFocusLookAt>();
                        if (cameraFocus)
                        {
                            // Set the UI player-based camera to look at the camera focus
                            playerController.SetOwnerCameraFocus(cameraFocus, true);

                            // Wait until the camera has finished focusing
                            yield return new WaitUntil(() => {
                                return cameraFocus && cameraFocus.HasFinishedSmoothing();
                            });

                            // Add some lag so the player sees both the scientist and the camera focus
                            yield return new WaitForSeconds(1.0f);

                            // NOTIFY OF FOUND!
                            if (worldMission)
                            {
                                // Recorded only after the dialog and the pan, so the next
                                // interaction gets alreadyFoundDialog.
                                worldMission.Found(this.scientistType);
                            }

                            // Add some delay to allow player to see camera as they go back
                            yield return new WaitForSeconds(2.0f);

                            // Return camera back to player
                            if (playerController)
                            {
                                playerController.SetOwnerCameraFocusPlayer();
                            }
                        }
                    }
                }
            }
        }

        PlayerControllerInputManager playerControllerInputManager = playerController.GetComponent<PlayerControllerInputManager>();
        if (playerControllerInputManager)
        {
            playerControllerInputManager.EnableGameplayInput(this);
        }

        yield return null;
    }

    /// <summary>
    /// Requires the base check plus an active or completed mission; any other state, or a GUID that
    /// does not parse, returns false.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (base.IsAvaliableToEnter(playerController) == false)
            return false;

        // Check scientists mission
        if (Guid.TryParse(this.findScientistMissionGuidStr, out Guid findScientistMissionGUID) == true)
        {
            // Still in progress 
            WorldMissionWobblyIslandFindScientists findScientistMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(findScientistMissionGUID) as WorldMissionWobblyIslandFindScientists;
            if (findScientistMission)
            {
                findScientistMission.HasFound(this.scientistType);

                return true;
            }
            // Completed 
            else if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(findScientistMissionGUID) == true)
            {
                return true;
            }
        }

        return false;
    }
}
