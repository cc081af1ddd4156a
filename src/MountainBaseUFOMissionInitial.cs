/*
 * Plays the intro cutscene for the UFO building mission when a local player first enters a trigger
 * while that mission is active and its intro has not played. The trigger handler looks up the
 * mission by GUID and hands off to PlayInitial. PlayInitial gathers the nearby players plus the
 * one who entered and starts a single coroutine. That coroutine holds a cutscene over those
 * players and plays the dialog, switching cameras at chosen dialog lines. Then it ends the
 * cutscene and tells the mission the intro has played.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// When any player involved goes into the area, a cutscene is started
/// to explain building the UFO.
/// </summary>
public class MountainBaseUFOMissionInitial : MonoBehaviour
{
    [SerializeField] WobblyPlayerCharacterTrigger characterTrigger = null;
    [SerializeField, WorldMission] string ufoMissionGUIDStr = null;
    [SerializeField] PlayerControllersRadius cutsceneRadius = null;
    [SerializeField] MissionDialogScriptableObject initialDialog = null;
    [SerializeField] CameraFocusLookAt securityGuardCamera = null;
    [SerializeField] CameraFocusLookAt scientistCamera = null;
    [SerializeField] CameraFocusLookAt whiteboardCamera = null;

    /// <summary>
    /// Non-null while the cutscene runs; PlayInitial refuses to start another one until
    /// PlayCutscene clears it.
    /// </summary>
    Coroutine cutsceneCoroutine = null;

    private void Awake()
    {
        characterTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnter;
    }

    void OnFirstLocalPlayerEnter(PlayerCharacter playerCharacter)
    {
        if (System.Guid.TryParse(ufoMissionGUIDStr, out System.Guid missionGUID))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID) is WorldMissionWobblyIslandBuildUFO buildUFOMission)
            {
                // If someone enters again while the cutscene is still running, the
                // cutsceneCoroutine check in PlayInitial stops it.
                if (buildUFOMission && !buildUFOMission.HasPlayedInitial())
                {
                    PlayInitial(buildUFOMission, playerCharacter.GetPlayerController());
                }
            }
        }
    }

    void PlayInitial(WorldMissionWobblyIslandBuildUFO buildUFOMission, PlayerController playerController)
    {
        if (!cutsceneRadius || cutsceneCoroutine != null)
        {
            return;
        }

        // The entering player is added so they are included even when standing outside
        // cutsceneRadius.
        List<PlayerController> nearbyControllers = cutsceneRadius.GetPlayerControllers(true);
        if (!nearbyControllers.Contains(playerController))
        {
            nearbyControllers.Add(playerController);
        }

        if (nearbyControllers.Count > 0)
        {
            cutsceneCoroutine = StartCoroutine(PlayCutscene(nearbyControllers, buildUFOMission));
        }
    }

    IEnumerator PlayCutscene(List<PlayerController> nearbyControllers, WorldMissionWobblyIslandBuildUFO buildUFOMission)
    {
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearbyControllers);
        if (initialDialog)
        {
            if (securityGuardCamera)
            {
                // Set before the dialog starts, so the first line opens on the guard camera.
                securityGuardCamera.SetToCamera(nearbyControllers, true);
            }

            // OnInitialPlayedDialogIndex is passed as a callback that receives a dialog index and
            // the player list and picks the camera for that index.
            yield return initialDialog.PlayDialogLocally(nearbyControllers, OnInitialPlayedDialogIndex);
        }
        UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearbyControllers);

        if (buildUFOMission)
        {
            // Called only after the cutscene has ended.
            buildUFOMission.Initial();
        }

        // Cleared last, so another intro cannot start while this one is still finishing.
        cutsceneCoroutine = null;
    }

    IEnumerator OnInitialPlayedDialogIndex(int dialogIndex, List<PlayerController> nearbyControllers)
    {
        // Index 0 shows the security guard, 2 and 7 the scientist, and 6 the whiteboard. Any other
        // index keeps the current camera.
        switch (dialogIndex)
        {
            case 0:
                if (securityGuardCamera)
                {
                    yield return securityGuardCamera.SetToCamera(nearbyControllers, true);
                }
                break;
            case 2:
            case 7:
                if (scientistCamera)
                {
                    yield return scientistCamera.SetToCamera(nearbyControllers, true);
                }
                break;
            case 6:
                if (whiteboardCamera)
                {
                    yield return whiteboardCamera.SetToCamera(nearbyControllers, true);
                }
                break;
        }
        yield break;
    }
}
