/*
 * Points a job arrow at a target for a player. On that player's local UI it shows or hides the
 * arrow indicator depending on whether a target is given, and it forwards the player and target to
 * the CameraArrow singleton whenever one exists. Passing a null target clears both, as HideArrow
 * and the client job finish do.
 */
using UnityEngine;

public class JobMissionArrow : JobMissionComponent
{
    public void ShowArrow(PlayerController playerController, Transform target)
    {
        if (playerController != null && playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
                if(jobCanvas)
                {
                    UIJobComponentCanvas jobCanvasComponent = jobCanvas.GetUIJobComponentCanvas();
                    if (jobCanvasComponent)
                    {
                        if (target)
                        {
                            jobCanvasComponent.ShowArrow();
                        }
                        else
                        {
                            jobCanvasComponent.HideArrow();
                        }
                    }
                }
            }
        }

        // Runs for local and remote players alike, and also with a null target, so the camera
        // arrow is cleared as well as set.
        if(CameraArrow.Instance)
        {
            CameraArrow.Instance.SetArrowTarget(playerController, target);
        }
    }

    public void HideArrow(PlayerController playerController)
    {
        ShowArrow(playerController, null);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);

        HideArrow(playerController);
    }
}
