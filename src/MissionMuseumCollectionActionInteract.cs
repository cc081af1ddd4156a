/*
 * Lets one player interact with a museum display and hear about one or more collections. The
 * interaction starts a coroutine that claims a cutscene for that player, locks their input, hides
 * the minimap and shows the first collection's counter. For each configured entry it may move the
 * camera, then plays a dialog chosen by whether that entry's artifact has been found. Afterwards
 * input, minimap and counter are restored, the camera returns to the focus held before, and the
 * cutscene is released. Interaction is offered only while a museum mission is active.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One stop of the sequence: the artifact to check, an optional camera to cut to, and the dialog
/// for the found and not-found cases.
/// </summary>
[System.Serializable]
public class MuseumCollectionInteract
{
    [MuseumArtifact]
    public string artifactGUIDStr = null;
    public CameraFocusTransition cameraFocus = null;
    public MissionDialogScriptableObject inMusumDialog = null;
    public MissionDialogScriptableObject notInMuseumDialog = null;
}

public class MissionMuseumCollectionActionInteract : ActionInteract
{
    [SerializeField] MuseumCollectionInteract[] collections = null;

    System.Collections.IEnumerator Interact(PlayerController playerController)
    {
        if (!playerController || collections == null || !UnitySingleton<WorldMissionManager>.Instance)
        { yield break; }

        WorldMissionMuseum museumMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionMuseum>();
        if (!museumMission) { yield break; }

        // A player already in a cutscene is ignored, so a second sequence cannot start over the
        // first.
        if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController)) { yield break; }
        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController);

        MissionMuseumCollectionData collectionData = null;
        // Setup minimap and user input
        List<PlayerController> controllers = new List<PlayerController>();
        // PlayDialogLocally takes a list, and here the list holds only the interacting player.
        controllers.Add(playerController);

        // Only the first entry's artifact decides which collection counter is shown.
        if (collections.Length > 0 && System.Guid.TryParse(collections[0].artifactGUIDStr, out System.Guid artifactGUID))
        {
            collectionData = museumMission.GetCollectionDataFromArtifact(artifactGUID);
        }

        for (int i = 0; i < controllers.Count; ++i)
        {
            PlayerController controller = controllers[i];
            if (controller)
            {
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

        // Captured before any camera change so it can be restored at the end.
        CameraFocus targetCamera = playerController.GetCurrentCameraFocus();
        for (int i = 0; i < collections.Length; ++i)
        {
            MuseumCollectionInteract collectionInteract = collections[i];

            // Change camera focus?
            if (collectionInteract.cameraFocus)
            {
                playerController.SetOwnerCameraFocus(collectionInteract.cameraFocus, true);

                // Waits for the whole transition before the dialog starts. Entries without a
                // camera play their dialog at once in the current view.
                yield return new WaitForSeconds(collectionInteract.cameraFocus.GetDuration());
            }

            // An entry with an unparsable GUID still moves the camera but plays no dialog.
            if (System.Guid.TryParse(collectionInteract.artifactGUIDStr, out System.Guid collectionArtifactGUID) && museumMission)
            {
                MissionDialogScriptableObject targetDialog = null;
                // For example, an entry whose artifact has not been found yet plays
                // notInMuseumDialog.
                if (museumMission.HasFound(collectionArtifactGUID))
                {
                    targetDialog = collectionInteract.inMusumDialog;
                }
                else
                {
                    targetDialog = collectionInteract.notInMuseumDialog;
                }

                if (targetDialog)
                {
                    yield return targetDialog.PlayDialogLocally(controllers);
                }
            }
        }

        // Restore User Input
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

        // Goes back to the focus from before the interaction, not to the last entry's camera.
        if (playerController && targetCamera)
        {
            playerController.SetOwnerCameraFocus(targetCamera, true);
        }

        // Released last, so the player counts as in a cutscene until all restoration is done.
        UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
    }

    protected override void OnInteract(PlayerController playerController)
    {
        StartCoroutine(Interact(playerController));
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        // Hidden while no museum mission is active, which matches the early exit in Interact.
        return base.IsAvaliableToEnter(playerController) && UnitySingleton<WorldMissionManager>.Instance
            && UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionMuseum>();
    }
}
