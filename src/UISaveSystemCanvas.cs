/*
 * Drives the save selection flow: wait for SaveGameManager's save info, show the world list, then
 * the player slot picker for the chosen world. It then makes that world the active slot and
 * records the picked player slot. The two Show methods each hide the other selector first, so they
 * never leave both open. Backing out of the player picker restarts the whole flow from the world
 * list.
 */
using System;
using UnityEngine;

[UnitySingleton(UnitySingletonAttribute.Type.DestroyOnLoad, true, "Prefabs/UI/SaveSystem-Canvas")]
public class UISaveSystemCanvas : UICanvas
{
    [SerializeField] UISaveSlotSelector saveSystemLoad = null;
    [SerializeField] UISavePlayerSelector playerSelector = null;

    /// <summary>
    /// Only one wait may be pending; starting the flow again stops the earlier one.
    /// </summary>
    private Coroutine waitForSaveInfoCoroutine;
    protected override void Awake()
    {
        base.Awake();

        if(saveSystemLoad)
        {
            saveSystemLoad.ForceHide();
        }

        if(playerSelector)
        {
            playerSelector.ForceHide();
        }
    }

    public void ShowSaveSlotSelector(System.Action<SaveSlotInfoData> onLoaded, string title, bool bShowEmptySlots, string emptyTitle = null)
    {
        if (playerSelector)
        {
            playerSelector.Hide();
        }

        if (saveSystemLoad)
        {
            saveSystemLoad.Show(onLoaded, title, bShowEmptySlots, emptyTitle);
        }
    }

    public void ShowPlayerSelector(System.Action<int> onSlotPicked, SaveSlotInfoData slotInfo, PlayerController playerController = null, System.Action onBackButtonPressed = null)
    {
        if(saveSystemLoad)
        {
            saveSystemLoad.Hide();
        }

        // A null slotInfo shows nothing, though the world selector has already been hidden.
        if(slotInfo != null)
        {
            if (playerSelector)
            {
                playerSelector.Show(slotInfo, onSlotPicked, playerController, onBackButtonPressed);
            }
        }
    }

    public void ShowPlayerSelector(System.Action<int> onSlotPicked, PlayerController playerController = null)
    {
        // Uses SaveGameManager's currently active slot data and passes no back callback.
        ShowPlayerSelector(onSlotPicked, SaveGameManager.Instance.GetActiveSlotData(), playerController, null);
    }

    public void PlaySlotSelectionSystem_HostOwnIfTutorial(System.Action onComplete)
    {
        // Once a world and player slot are set, CheckTutorial gets two callbacks: one starts Play
        // on WobblyIsland, and the other invokes onComplete.
        PlaySlotSelectionSystem(
            () =>
            {
                if (UnitySingleton<GameInstance>.Instance)
                {
                    UnitySingleton<GameInstance>.Instance.CheckTutorial(
                        () =>
                        {
                            UnitySingleton<GameInstance>.Instance.Play(false, LoadScene.WobblyIsland, true);
                        }, 
                        () =>
                        {
                            if(onComplete != null)
                            {
                                onComplete.Invoke();
                            }
                        });
                }
            });
    }

    public void PlaySlotSelectionSystem(System.Action onComplete)
    {
        if (waitForSaveInfoCoroutine != null)
        {
            StopCoroutine(waitForSaveInfoCoroutine);
        }
        waitForSaveInfoCoroutine = StartCoroutine(WaitForSaveInfo(() =>
        {           
            ShowSaveSlotSelector(
                    (SaveSlotInfoData x) =>
                    {
                        ShowPlayerSelector(
                            (int slotPicked) =>
                            {
                                SaveGameManager.Instance.SetActiveSlot(
                                    (SaveSlotInfoData slot) =>
                                    {
                                        // The chosen player slot index is stored on the slot data
                                        // that SetActiveSlot reports.
                                        slot.lastSelectedPlayerSlot = slotPicked;
                                        if (onComplete != null)
                                        {
                                            onComplete.Invoke();
                                        }
                                    }, x.GetSaveSlot());
                            }, x, null, 
                            () =>
                            {
                                PlaySlotSelectionSystem(onComplete);
                            });

                    }, "Select a World", true, "New Game");
        }));
    }

    private System.Collections.IEnumerator WaitForSaveInfo(System.Action onLoaded)
    {
        SaveGameManager saveManager = SaveGameManager.Instance;
        // The manager is read once; if it is null, the loop exits at once and onLoaded still runs.
        while (saveManager != null && saveManager.GetSaveInfoData() == null)
        {
            yield return null;
        }
        if(onLoaded != null)
        {
            onLoaded();
        }
        // Cleared at the end so that PlaySlotSelectionSystem sees no wait pending.
        waitForSaveInfoCoroutine = null;
    }


    /// <summary>
    /// False when no player selector is assigned.
    /// </summary>
    public bool IsShowingPlayerSelect()
    {
        if(!playerSelector)
        {
            return false;
        }

        return playerSelector.IsShowing();
    }
}
