/*
 * Adds camera framing to the mission dialog: before the first line, the owner's camera moves to
 * the configured focus and the dialog waits for that transition's duration, and after the last
 * line the camera returns to the player.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionInteractMissionDialogCamera : ActionInteractMissionDialog
{
    [SerializeField]
    private CameraFocusTransition cameraFocus;

    /// <summary>
    /// The base hook runs first. If no focus is assigned or the player is gone, there is no camera
    /// move and no wait.
    /// </summary>
    protected override IEnumerator OnPrePlayDialog(PlayerController playerController)
    {
        yield return base.OnPrePlayDialog(playerController);

        if (cameraFocus && playerController)
        {
            playerController.SetOwnerCameraFocus(cameraFocus, true);
            yield return new WaitForSeconds(cameraFocus.GetDuration());
        }
    }

    /// <summary>
    /// The camera returns to the player after the base post-dialog hook runs, even when no focus
    /// was set.
    /// </summary>
    protected override IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        yield return base.OnPostPlayedDialog(playerController);

        if (playerController)
        {
            playerController.SetOwnerCameraFocusPlayer();
        }
    }
}
