/*
 * Lists the save slots as buttons and, when one is pressed, loads or creates that slot and hands
 * the loaded data to the caller's onLoaded. Refresh clears the list and loads slots 1 to 5 one at
 * a time. Each SaveGameManager.LoadSlot callback adds a button, an empty-slot button only when
 * empty slots are shown, and then requests the next slot. After the fifth, the buttons are linked
 * for vertical navigation. Two earlier selections are remembered so the back button can return
 * focus to what was active before.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UISaveSlotSelector : UIElement
{
    [SerializeField] UISaveSlotButton buttonPrefab = null;
    [SerializeField] UISaveSlotButton buttonEmptyPrefab = null;
    [SerializeField] RectTransform content = null;
    [SerializeField] Button backButton = null;
    [SerializeField] TextMeshProUGUI titleText = null;
    [SerializeField] UIElement loadingElement = null;

    private System.Action<SaveSlotInfoData> onLoaded = null;
    private bool bShowEmptySlots = false;
    /// <summary>
    /// Label for empty-slot buttons; Show turns a null argument into "Empty".
    /// </summary>
    private string emptyTitle = null;

    private List<UISaveSlotButton> buttons = new List<UISaveSlotButton>();

    private int loadIndex;

    private GameObject previousSelected = null;
    private GameObject previousSelected_2 = null;

    /// <summary>
    /// Requests still waiting for their callback; completion waits for this to reach zero.
    /// </summary>
    private int loadingCount = 0;
    protected override void Awake()
    {
        base.Awake();

        if(backButton)
        {
            backButton.onClick.AddListener(OnBackButtonPressed);
        }

        if(loadingElement)
        {
            loadingElement.Hide();
        }
    }

    public void Show(System.Action<SaveSlotInfoData> onLoaded, string title, bool bShowEmptySlots, string emptyTitle = null)
    {
        // The stored selection shifts back one level only when focus has changed, so reopening
        // from the same place keeps previousSelected_2 intact.
        if (previousSelected != GetSelected())
        {
            previousSelected_2 = previousSelected;
            previousSelected = GetSelected();
        }

        this.onLoaded = onLoaded;
        this.bShowEmptySlots = bShowEmptySlots;
        if(emptyTitle == null)
        {
            emptyTitle = "Empty";
        }
        this.emptyTitle = emptyTitle;
        SetTitle(title);

        Show();
        Refresh();
    }
    public override void Show()
    {
        base.Show();

        PauseInput();
    }
    public override void Hide()
    {
        Clear();
        base.Hide();
        SetFirstSelected();

        ResumeInput();

    }

    public void Refresh()
    {
        Clear();
        loadIndex = 1;
        LoadNext();
    }

    private void LoadNext()
    {
        // Example: Refresh sets loadIndex to 1, and each callback calls LoadNext again, so slots 1
        // to 5 are requested in order; the call after slot 5 returns sees loadIndex 6 and
        // loadingCount 0 and finishes.
        if(loadIndex > 5 && loadingCount <= 0)
        {
            OnSlotLoadingComplete();
            return;
        }

        if (SaveGameManager.Instance)
        {
            // index is copied before the lambda so each callback reports its own slot number
            // rather than the changing loadIndex.
            int index = loadIndex++;

            loadingCount++;
            if (loadingElement)
            {
                loadingElement.Show();
            }
            SaveGameManager.Instance.LoadSlot((SaveSlotInfoData x) => OnSlotLoaded(index, x, bShowEmptySlots, emptyTitle), index);
        }
    }

    /// <summary>
    /// Builds a vertical loop through the back button and the slot buttons. Example with three
    /// buttons: b0 up=back down=b1, b1 up=b0 down=b2, b2 up=b1 down=back, and back up=b2 down=b0.
    /// </summary>
    private void OnSlotLoadingComplete()
    {
        Selectable previous = backButton;

        if(buttons.Count > 0)
        {
            if (buttons.Count > 1)
            {
                for (int i = 0; i < buttons.Count - 1; i++)
                {
                    buttons[i].SetNavigation(previous, buttons[i + 1].GetSelectable());
                    previous = buttons[i].GetSelectable();
                }
            }
            buttons[buttons.Count - 1].SetNavigation(previous, backButton);

            if (backButton)
            {
                Navigation navigation = backButton.navigation;
                navigation.mode = Navigation.Mode.Explicit;

                navigation.selectOnLeft = null;
                navigation.selectOnRight = null;
                navigation.selectOnUp = buttons[buttons.Count - 1].GetSelectable();
                navigation.selectOnDown = buttons[0].GetSelectable();

                backButton.navigation = navigation;
            }
            // Focus starts on the first slot; with no buttons, the selection is left as it was.
            SetSelected(buttons[0].GetSelectable().gameObject);
        }
        
        if(loadingElement)
        {
            loadingElement.Hide();
        }
    }

    private void OnSlotLoaded(int saveSlot, SaveSlotInfoData slotInfoData, bool bShowEmptySlots, string emptyTitle = null)
    {
        loadingCount--;

        if (buttonPrefab && buttonEmptyPrefab)
        {
            UISaveSlotButton slotButton = null;
            // With empty slots hidden, a null slot creates no button and is skipped.
            if (slotInfoData == null)
            {
                if (bShowEmptySlots)
                {
                    slotButton = Instantiate(buttonEmptyPrefab, content, false);

                    TextMeshProUGUI text = slotButton.GetComponentInChildren<TextMeshProUGUI>();
                    if (text && emptyTitle != null)
                    {
                        text.text = emptyTitle;
                    }
                }
            }
            else
            {
                slotButton = Instantiate(buttonPrefab, content, false);
            }

            if (slotButton)
            {
                slotButton.SetSaveSlot(this, saveSlot, slotInfoData);
                slotButton.onPressed += OnPressed;
                buttons.Add(slotButton);
            }
        }

        // Requesting the next slot only from inside this callback keeps loading strictly one slot
        // at a time.
        LoadNext();
    }

    /// <summary>
    /// The listed slotInfoData is not reused; the slot is loaded again, or created if empty, and
    /// the result goes to the single-argument OnSlotLoaded.
    /// </summary>
    private void OnPressed(int saveSlot, SaveSlotInfoData slotInfoData)
    {
        SaveGameManager.Instance.LoadOrCreateSlot(OnSlotLoaded, saveSlot);
    }
    private void OnSlotLoaded(SaveSlotInfoData data)
    {
        if(data != null)
        {
            data.Load_Internal(onLoaded);
        }
    }

    private void OnBackButtonPressed()
    {
        Hide();

        // Falls back to the older selection when the last one is gone or inactive in the
        // hierarchy.
        if(previousSelected && previousSelected.gameObject.activeInHierarchy)
        {
            SetSelected(previousSelected);
        }
        else
        {
            if (previousSelected_2 && previousSelected_2.gameObject.activeInHierarchy)
            {
                SetSelected(previousSelected_2);
            }
        }
    }

    private void Clear()
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            if (buttons[i])
            {
                Destroy(buttons[i].gameObject);
            }
        }

        buttons.Clear();
    }

    private void SetTitle(string title)
    {
        if (titleText)
        {
            titleText.text = title;
        }
    }
}
