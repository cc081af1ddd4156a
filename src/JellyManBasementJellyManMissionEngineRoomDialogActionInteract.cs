/*
 * Plays the engine-room dialog for an interacting player: the test dialog while the linked engine
 * room system is unfinished, and the completed dialog otherwise. The test dialog's callback moves
 * the camera to the start button at index 1 and to the controls at index 2. Both dialogs go
 * through WorldMissionManager.PlaySimpleCutscene, framed by jellyManCamera.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class JellyManBasementJellyManMissionEngineRoomDialogActionInteract : ActionInteract
{
    [SerializeField]
    private MissionDialogScriptableObject engineTestDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject engineTestDialogCompleted = null;
    [SerializeField]
    private CameraFocusTransition jellyManCamera = null;
    [SerializeField]
    private JellyManBasementEngineRoomSystem roomSystem = null;
    [SerializeField]
    private CameraFocusTransition startButtonCamera = null;
    [SerializeField]
    private CameraFocusTransition controlsCamera = null;

    protected override void OnInteract(PlayerController playerController)
    {
        // With roomSystem unassigned, this falls to the completed dialog.
        if (roomSystem && !roomSystem.IsCompleted())
        {
            StartCoroutine(PlayDialog(engineTestDialog, playerController, EngineTestDialogIndexPlayed));
        } else
        {
            StartCoroutine(PlayDialog(engineTestDialogCompleted, playerController));
        }
    }

    /// <summary>
    /// Any index other than 1 or 2, or an unassigned camera, yields nothing.
    /// </summary>
    private IEnumerator EngineTestDialogIndexPlayed(int dialogPlayed, List<PlayerController> controllers)
    {
        switch (dialogPlayed)
        {
            case 1:
                if (startButtonCamera)
                {
                    yield return startButtonCamera.SetToCamera(controllers);
                }
                break;
            case 2:
                if (controlsCamera)
                {
                    yield return controlsCamera.SetToCamera(controllers);
                }
                break;
        }
    }

    /// <summary>
    /// The completed dialog passes no callback, so it triggers no camera moves.
    /// </summary>
    private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController, System.Func<int, List<PlayerController>, System.Collections.IEnumerator> playedDialogIndex = null)
    {
        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController> { playerController }, jellyManCamera, dialog, playedDialogIndex);
    }

    /// <summary>
    /// No condition is added to the base check; the result always equals base.IsAvaliableToEnter.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController))
        {
            return false;
        }

        return true;
    }
}
