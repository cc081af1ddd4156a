/*
 * Adds a short cutscene to the museum completion reaction. On a new completion it gathers nearby
 * players who are not already in a cutscene, then locks their input, hides their minimap and shows
 * the collection counter. It moves their camera and, once the transition ends, runs the base
 * object activation and sound, plays dialog and then restores every player it locked. The work
 * runs in a coroutine so it can wait between steps. When the completion is not new, only the base
 * behaviour and a half-second wait run.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionMuseumActiveOnFoundCamera : MissionMuseumActiveOnFound
{
    [SerializeField] float playerRadius = 100.0f;
    [SerializeField] CameraFocusTransition cameraFocus = null;
    [SerializeField] MissionDialogScriptableObject inMusumDialog = null;
    [SerializeField] MissionDialogScriptableObject notInMusumDialog = null;

    protected override void OnComplete(bool bComplete, bool bPreviouslyCompleted)
    {
        StartCoroutine(OnCompleteEnumerator(bComplete, bPreviouslyCompleted));
    }

    IEnumerator OnCompleteEnumerator(bool bComplete, bool bPreviouslyCompleted)
    {
        // Without a museum mission nothing runs, not even the base object activation.
        if (!museumMission) { yield break; }

        List<PlayerController> controllers = null;

        MissionMuseumCollectionData collectionData = null;
        if (!bPreviouslyCompleted && bComplete)
        {
            // Only the first required artifact picks the collection whose counter is shown. An
            // empty or unparsable list leaves collectionData null, and the counter steps are
            // skipped.
            if (requiredArtifactsGUIDs.Length > 0 && System.Guid.TryParse(requiredArtifactsGUIDs[0], out System.Guid artifactGUID))
            {
                collectionData = museumMission.GetCollectionDataFromArtifact(artifactGUID);
            }

            // Find players nearby
            controllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(transform.position, playerRadius, true);

            // Remove those that are having a cutscene
            for (int i = controllers.Count - 1; i >= 0; --i)
            {
                // Iterates backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                if (missionManager.IsPlayingCutscene(controllers[i]))
                {
                    controllers.RemoveAt(i);
                }
            }

            // Start cutscene
            for (int i = 0; i < controllers.Count; ++i)
            {
                PlayerController controller = controllers[i];
                if (controller)
                {
                    // This component is the owner for StartCutscene, DisableGameplayInput and
                    // LockCounter, and the same owner is passed to their counterparts at the end.
                    missionManager.StartCutscene(this, controller);

                    PlayerControllerInputManager inputManager = controller.GetPlayerControllerInputManager();
                    if (inputManager)
                    {
                        inputManager.DisableGameplayInput(this);
                    }

                    controller.SetMinimapVisible(false);

                    if (collectionData != null)
                    {
                        collectionData.PromptCounter(controller);
                        collectionData.LockCounter(this, controller);
                    }
                }
            }

            if (cameraFocus)
            {
                for (int i = 0; i < controllers.Count; ++i)
                {
                    if (controllers[i])
                    {
                        controllers[i].SetOwnerCameraFocus(cameraFocus, true);
                    }
                }

                // Waits one second past the camera transition, so a 2-second transition gives a
                // 3-second wait before the objects change.
                yield return new WaitForSeconds(cameraFocus.GetDuration() + 1);
            }
        }

        // Runs in every case after any camera wait, so the objects toggle and the sound plays
        // while players are watching.
        base.OnComplete(bComplete, bPreviouslyCompleted);

        if (!bPreviouslyCompleted && bComplete)
        {
            MissionDialogScriptableObject targetDialog = null;
            if (bComplete)
            {
                targetDialog = inMusumDialog;
            }
            else
            {
                targetDialog = notInMusumDialog;
            }

            if (targetDialog)
            {
                yield return targetDialog.PlayDialogLocally(controllers);
            }
        }

        // A short pause before the camera and input are handed back.
        yield return new WaitForSeconds(0.5f);

        if (!bPreviouslyCompleted && bComplete)
        {
            for (int i = 0; i < controllers.Count; ++i)
            {
                if (controllers[i])
                {
                    controllers[i].SetOwnerCameraFocusPrevious();
                }
                missionManager.StopCutscene(this, controllers[i]);
            }

            for (int i = 0; i < controllers.Count; ++i)
            {
                PlayerController controller = controllers[i];
                if (controller)
                {
                    PlayerControllerInputManager inputManager = controller.GetPlayerControllerInputManager();
                    if (inputManager)
                    {
                        inputManager.EnableGameplayInput(this);
                    }

                    controller.SetMinimapVisible(true);

                    if (collectionData != null)
                    {
                        collectionData.UnlockCounter(this, controller);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws the player search radius in the editor so that playerRadius can be sized against the
    /// scene.
    /// </summary>
    protected override void OnDrawGizmosSelected()
    {
        base.OnDrawGizmosSelected();
        Gizmos.color = Color.white;
        Gizmos.DrawWireSphere(transform.position, playerRadius);
    }
}
