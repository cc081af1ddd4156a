/*
 * Plays a scripted run of mission dialog lines for a player who interacts, but only when the
 * required missions are completed in the save data and the required missions are active in the
 * mission manager. RequestEnter checks MeetsRequirements, records the player in
 * playingDialogControllers and starts the PlayDialog coroutine. PlayDialog calls the virtual hook
 * coroutines in a fixed order, so subclasses can add camera moves or rewards around the lines. The
 * list keeps the same player from starting the dialog again through IsAvaliableToEnter, and it
 * lets OnDestroy close dialogs that are still open. Entry runs on the calling instance with no
 * network messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ActionInteractMissionDialog : MonoBehaviour, IActionEnterExitInteract
{
    /// <summary>
    /// Players whose PlayDialog coroutine is running; entries are added in RequestEnter and removed
    /// near the end of PlayDialog.
    /// </summary>
    private List<PlayerController> playingDialogControllers = new List<PlayerController>();

    /// <summary>
    /// Coroutines end with this object, so a player still in the list would keep the dialog on
    /// screen; this hides it for every listed player who still exists and has a UI and mission
    /// canvas.
    /// </summary>
    protected virtual void OnDestroy()
    {
        for(int i = 0; i < playingDialogControllers.Count; i ++)
        {
            if(playingDialogControllers[i])
            {
                PlayerBasedUI playerBasedUI = playingDialogControllers[i].GetPlayerBasedUI();
                if (playerBasedUI)
                {
                    UIPlayerBasedMissionCanvas missionCanvas = playerBasedUI.GetUIMissionCanvas();
                    missionCanvas?.HideMissionDialog(0);
                }
            }
        }
    }

    /// <summary>
    /// Hook order is OnPreCutscene, the cutscene check, OnPrePlayDialog, OnDialogLinePlayed once
    /// per line, OnPostPlayedDialog, then the cutscene stop, removal from the list and
    /// OnPostCutscene. If the player has no UI or mission canvas, only the two cutscene hooks run,
    /// and the player is still removed from the list.
    /// </summary>
    IEnumerator PlayDialog(PlayerController playerController)
    {
        yield return OnPreCutscene(playerController);

        int dialogIndex = 0;


        PlayerBasedUI playerBasedUIInstance = playerController.GetPlayerBasedUI();
        if (playerBasedUIInstance)
        {
            UIPlayerBasedMissionCanvas missionCanvas = playerBasedUIInstance.GetUIMissionCanvas();
            if (missionCanvas)
            {
                
                MissionDialogData[] dialog = dialogData.GetDialogDatas();

                // No line is shown until the mission manager's cutscene check has finished.
                yield return WorldMissionManager.Instance.StartCutsceneCheck(this, playerController, false);

                yield return OnPrePlayDialog(playerController);
                // The loop stops when there is no dialog data, when every line has been shown, or
                // when the player is destroyed. With three lines, indices 0, 1 and 2 are each
                // shown and then wait for a next request; after the third wait the index is 3 and
                // the loop ends.
                while (dialog != null && dialogIndex < dialog.Length && playerController)
                {
                    missionCanvas.ShowMissionDialog(dialog[dialogIndex]);

                    yield return OnDialogLinePlayed(playerController, dialogIndex);

                    // The index is raised after the hook runs, so OnDialogLinePlayed receives the
                    // index of the line that was just shown.
                    dialogIndex++;

                    // The next line only appears once the canvas reports that the player asked for
                    // it.
                    yield return new WaitUntil(() => 
                    {
                        return missionCanvas && missionCanvas.HasRequestedNextMissionDialog();
                    });
                }

                if (missionCanvas)
                {
                    missionCanvas.HideMissionDialog();
                }
                yield return OnPostPlayedDialog(playerController);

                // Gameplay input is switched off for 0.1 seconds, keyed to this object, and then
                // switched on again before the cutscene is stopped.
                playerController.GetPlayerControllerInputManager()?.DisableGameplayInput(this);

                yield return new WaitForSeconds(0.1f);

                playerController.GetPlayerControllerInputManager()?.EnableGameplayInput(this);
                
                WorldMissionManager.Instance.StopCutscene(this, playerController);
            }
        }
        // The player is removed before OnPostCutscene runs, so IsAvaliableToEnter can already
        // return true for them while that hook is still running.
        playingDialogControllers.Remove(playerController);

        yield return OnPostCutscene(playerController);
    }

    /// <summary>
    /// Returned unchanged by GetOrderID.
    /// </summary>
    [SerializeField]
    private int orderID;
    [SerializeField]
    private MissionDialogScriptableObject dialogData;
    /// <summary>
    /// Mission identifiers are kept as strings and parsed as GUIDs in MeetsRequirements.
    /// </summary>
    [SerializeField]
    [WorldMission]
    private string[] requiredMissionsCompleted;
    [SerializeField]
    [WorldMission]
    private string[] requiredMissionsActive;



    /// <summary>
    /// Each default hook waits a single frame and does nothing else.
    /// </summary>
    protected virtual IEnumerator OnPreCutscene(PlayerController playerController)
    {
        yield return null;
    }

    protected virtual IEnumerator OnPostCutscene(PlayerController playerController)
    {
        yield return null;
    }

    protected virtual IEnumerator OnPrePlayDialog(PlayerController playerController)
    {
        yield return null;
    }
    protected virtual IEnumerator OnDialogLinePlayed(PlayerController playerController, int dialogIndex)
    {
        yield return null;
    }
    protected virtual IEnumerator OnPostPlayedDialog(PlayerController playerController)
    {
        yield return null;
    }


    /// <summary>
    /// Returns silently when the requirements fail; otherwise the dialog starts on this instance
    /// with no server round trip.
    /// </summary>
    public void RequestEnter(PlayerController playerController)
    {
        if (!MeetsRequirements(playerController))
        {
            return;
        }
        playingDialogControllers.Add(playerController);
        StartCoroutine(PlayDialog(playerController));
    }

    /// <summary>
    /// This component does not react to exit or to the server callbacks.
    /// </summary>
    public void RequestExit(PlayerController playerController)
    {
    }

    public void ServerFailedRequest(PlayerController playerController)
    {
    }

    public void ServerSuccessfullyEntered(PlayerController playerController)
    {
    }

    public void ServerSuccessfullyExited(PlayerController playerController)
    {
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public virtual string GetInteractString(PlayerController playerController)
    {
        return "Interact";
    }

    /// <summary>
    /// True only if this player's dialog is not already running and MeetsRequirements holds.
    /// </summary>
    public virtual bool IsAvaliableToEnter(PlayerController playerController)
    {
        return !playingDialogControllers.Contains(playerController) && MeetsRequirements(playerController);
    }
    public virtual bool IsInteractKeyDisplayed(PlayerController playerController)
    {
        return true;
    }

    /// <summary>
    /// Returns false when there is no save manager or no mission data. Every completed ID must be
    /// completed in the save data. Every active ID must be active in the mission manager, but that
    /// check is skipped when no manager instance exists. Empty or null arrays pass. Guid.Parse
    /// throws FormatException for a string that is not a GUID.
    /// </summary>
    public bool MeetsRequirements(PlayerController playerController)
    {
        if (!SaveGameManager.Instance)
        {
            return false;
        }

        SaveMissionData missionData = SaveGameManager.Instance.GetSaveMissionData();

        if (missionData != null)
        {
            if(requiredMissionsCompleted != null)
            {
                for(int i = 0; i < requiredMissionsCompleted.Length; i ++)
                {
                    if(!missionData.IsCompleted(Guid.Parse(requiredMissionsCompleted[i])))
                    {
                        return false;
                    }
                }
            }
            if(requiredMissionsActive != null)
            {
                WorldMissionManager worldMissionManager = WorldMissionManager.Instance;
                if(worldMissionManager)
                {
                    for (int i = 0; i < requiredMissionsActive.Length; i++)
                    {
                        if (!worldMissionManager.IsMissionActive(Guid.Parse(requiredMissionsActive[i])))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        return false;
    }

    public int GetOrderID()
    {
        return orderID;
    }
}
