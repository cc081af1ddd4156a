/*
 * Plays a mission's dialog entries, as a coroutine, on the mission canvas of several local players
 * at once. It first waits until no player's canvas is showing dialog. It then shows each entry to
 * every player, optionally yields to a callback given the entry index, and waits until every
 * player has asked for the next entry. At the end it hides the dialog. Each list helper fans out
 * to a per-player overload that walks controller, player UI and mission canvas, and treats any
 * missing link as ready or not playing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "MissionDialogData", menuName = "ScriptableObjects/Dialog/MissionDialogData", order = 1)]
public class MissionDialogScriptableObject : ScriptableObject
{
    // Public
    public IEnumerator PlayDialogLocally(List<PlayerController> localControllers, Func<int, List<PlayerController>, IEnumerator> playedDialogIndex = null)
    {
        // Validate
        if (localControllers == null)
        {
            // A null list ends the coroutine without showing anything. An empty list passes
            // through the loops, since every check over zero players is trivially satisfied.
            yield break;
        }

        // Make sure that the dialog box is not showing any dialog right now
        while (IsPlayingDialog(localControllers))
        {
            // Polls once per frame so the new dialog does not overwrite one already on screen.
            yield return null;
        }

        // Go through the dialogs
        if (dialogDatas != null && dialogDatas.Length > 0)
        {
            int dialogIndex = 0;
            while (dialogIndex < dialogDatas.Length)
            {
                // Show the dialog
                ShowDialog(localControllers, dialogDatas[dialogIndex]);

                // Call the delegate that we played the dialog
                if (playedDialogIndex != null)
                {
                    // Yielding the callback's enumerator runs it as a nested coroutine, so it
                    // completes before the wait for player input begins.
                    yield return playedDialogIndex(dialogIndex, localControllers);
                }

                // Wait for the player to be ready
                ++dialogIndex;
                // WaitUntil re-evaluates every frame and resumes only when all players have
                // requested the next entry.
                yield return new WaitUntil(() => NextDialog(localControllers));
                // Brief pause before the next entry is shown, and after the last one before
                // hiding.
                yield return new WaitForSeconds(0.1f);
            }

            // Hide the dialog
            HideDialog(localControllers);
            yield return new WaitForSeconds(0.1f);
        }
    }

    // Private
    [SerializeField] private MissionDialogData[] dialogDatas;

    private void ShowDialog(List<PlayerController> playerControllers, MissionDialogData dialogData)
    {
        for (int i = 0; i < playerControllers.Count; ++i)
        {
            ShowDialog(playerControllers[i], dialogData);
        }
    }

    private void HideDialog(List<PlayerController> playerControllers)
    {
        for (int i = 0; i < playerControllers.Count; ++i)
        {
            HideDialog(playerControllers[i]);
        }
    }

    private bool NextDialog(List<PlayerController> playerControllers)
    {
        for (int i = 0; i < playerControllers.Count; ++i)
        {
            if (!NextDialog(playerControllers[i]))
            {
                // A single player who has not advanced holds back the whole group.
                return false;
            }
        }

        return true;
    }

    private bool IsPlayingDialog(List<PlayerController> playerControllers)
    {
        for(int i = 0; i < playerControllers.Count; ++i)
        {
            if (IsPlayingDialog(playerControllers[i]))
            {
                return true;
            }
        }

        return false;
    }

    private void ShowDialog(PlayerController playerController, MissionDialogData dialogData)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (missionCanvas)
                {
                    missionCanvas.ShowMissionDialog(dialogData);
                }
            }
        }
    }

    private void HideDialog(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (missionCanvas)
                {
                    missionCanvas.HideMissionDialog(0.0f);
                }
            }
        }
    }

    private bool NextDialog(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (missionCanvas)
                {
                    return missionCanvas.HasRequestedNextMissionDialog();
                }
            }
        }

        // A player with no reachable canvas counts as ready, so missing UI cannot stall the
        // dialog.
        return true;
    }
    
    private bool IsPlayingDialog(PlayerController playerController)
    {
        if (playerController)
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
                if (missionCanvas)
                {
                    return missionCanvas.IsShowingDialog();
                }
            }
        }

        // Missing UI counts as not playing, so the initial wait cannot hang on it.
        return false;
    }

    private void SetPlayerInputEnabled(bool bEnabled, List<PlayerController> playerControllers)
    {
        for (int i = 0; i < playerControllers.Count; ++i)
        {
            if (playerControllers[i])
            {
                PlayerControllerInputManager inputManager = playerControllers[i].GetPlayerControllerInputManager();
                if (inputManager)
                {
                    if (bEnabled)
                    {
                        // This asset is passed as the requester on both the enable and the disable
                        // path.
                        inputManager.EnableGameplayInput(this);
                    }
                    else
                    {
                        inputManager.DisableGameplayInput(this);
                    }
                }
            }
        }
    }

    public MissionDialogData[] GetDialogDatas() { return dialogDatas; }
}
