/*
 * Shows a per-player prompt for picking one of three pet slots or cancelling. Awake builds the
 * slot widgets from a template once and wires their clicks and gamepad navigation.
 * ShowPetSlotPicker sets the title and both callbacks. Show then fills each slot from the player's
 * saved pet data, disables gameplay input and shows the cursor. Any click hides the prompt first,
 * which restores the earlier selection and gameplay input, and then reports the slot index or the
 * cancel to the stored callback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPlayerBasedPromptPetSlotPicker : UIPlayerBasedCanvas
{
    public delegate void OnCancelButtonClickedDelegate(UIPlayerBasedPromptPetSlotPicker ui);
    public delegate void OnSlotButtonClickedDelegate(int slotIndex, UIPlayerBasedPromptPetSlotPicker ui);

    [SerializeField]
    private Text titleText = null;

    [SerializeField]
    private Button cancelButton = null;

    [SerializeField]
    private UIPetSlot uiPetSlotDisplay = null;

    [SerializeField]
    private Transform slotContent = null;

    private List<UIPetSlot> slots = new List<UIPetSlot>();

    private OnSlotButtonClickedDelegate onSlotButtonClicked;
    private OnCancelButtonClickedDelegate onCancelButtonClicked;

    /// <summary>
    /// Captured in Show and restored in Hide, so focus returns to whatever was selected before the
    /// prompt opened.
    /// </summary>
    private GameObject previousSelected = null;

    protected override void Awake()
    {
        base.Awake();

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }

        if (uiPetSlotDisplay)
        {
            Button prevButton = null;

            // Always creates three slots; Show fills one pet index per slot created here.
            for (int i = 0; i < 3; ++i)
            {
                UIPetSlot slot = Instantiate(uiPetSlotDisplay, slotContent, false);
                if (slot)
                {
                    slots.Add(slot);

                    Button button = slot.GetComponentInChildren<Button>();
                    if (button)
                    {
                        // The copy is needed because a C# for loop shares a single variable i
                        // across iterations. Without it, every lambda would read i after the loop
                        // and each button would report 3.
                        int slotIndex = i;
                        button.onClick.AddListener(() => OnSlotButtonClicked(slotIndex));
                    }

                    if (prevButton)
                    {
                        // Navigation is a struct, so each change is made on a copy and assigned
                        // back; assigning prevButton.navigation.selectOnRight directly would not
                        // compile.
                        Navigation nav = prevButton.navigation;
                        nav.selectOnRight = button;
                        prevButton.navigation = nav;

                        nav = button.navigation;
                        nav.selectOnLeft = prevButton;
                        nav.selectOnUp = cancelButton;
                        nav.selectOnDown = cancelButton;
                        button.navigation = nav;
                    }
                    else
                    {
                        Navigation nav = button.navigation;
                        nav.selectOnUp = cancelButton;
                        nav.selectOnDown = cancelButton;
                        button.navigation = nav;
                    }

                    prevButton = button;
                }
            }

            // Closes the horizontal loop. With slots 0, 1, 2, pressing left on slot 0 goes to 2
            // and pressing right on slot 2 goes to 0. The cancel button sends up, down and left to
            // the first slot and right to the last.
            if (slots.Count > 0)
            {
                Button starterButton = slots[0].GetComponentInChildren<Button>();
                Button endButton = slots[slots.Count - 1].GetComponentInChildren<Button>();

                if (starterButton)
                {
                    Navigation nav = starterButton.navigation;
                    nav.selectOnLeft = endButton;
                    starterButton.navigation = nav;

                    SetFirstSelected(starterButton.gameObject, false);
                }

                if (endButton)
                {
                    Navigation nav = endButton.navigation;
                    nav.selectOnRight = starterButton;
                    endButton.navigation = nav;
                }

                if (cancelButton)
                {
                    Navigation nav = cancelButton.navigation;
                    nav.selectOnUp = starterButton;
                    nav.selectOnDown = starterButton;
                    nav.selectOnLeft = starterButton;
                    nav.selectOnRight = endButton;
                    cancelButton.navigation = nav;
                }
            }
        }
    }

    public void ShowPetSlotPicker(string text, OnSlotButtonClickedDelegate onSlotButtonClicked, OnCancelButtonClickedDelegate onCancelButtonClicked = null)
    {
        if (titleText)
        {
            titleText.text = text;
        }

        this.onSlotButtonClicked = onSlotButtonClicked;
        this.onCancelButtonClicked = onCancelButtonClicked;
        Show();
    }

    public void HidePetSlotPicker()
    {
        Hide();
    }

    public override void Show()
    {
        // Captured before base.Show runs, so a selection change made while showing is not the one
        // restored.
        previousSelected = GetSelected();

        base.Show();

        if (playerController)
        {
            SavePlayerPersistentData playerData = playerController.GetPlayerPersistentData();
            if (playerData != null)
            {
                PlayerPetData currentPetData = playerData.PetData;
                if (currentPetData != null)
                {
                    for (int slotIndex = 0; slotIndex < slots.Count; ++slotIndex)
                    {
                        // Slot i shows the pet at index i of the saved data. An empty index clears
                        // the slot with SetPet(null, null), so nothing from an earlier Show
                        // remains.
                        PetData? petData = currentPetData.GetPet(slotIndex);
                        if (petData.HasValue)
                        {
                            Pet petPrefab = UnitySingleton<PetManager>.Instance.GetPetPrefab(petData.Value.guid);
                            slots[slotIndex].SetPet(petPrefab, petData);
                        }
                        else
                        {
                            slots[slotIndex].SetPet(null, null);
                        }
                    }
                }
            }
        }

        // Input stays with the prompt until Hide reverses both calls.
        SetGameplayInputEnabled(false);
        SetCursorVisible(true);
    }

    public override void Hide()
    {
        base.Hide();

        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);
    }

    /// <summary>
    /// Hides before invoking, so the callback sees the prompt closed and gameplay input restored,
    /// and may reopen it.
    /// </summary>
    private void OnSlotButtonClicked(int slotIndex)
    {
        Hide();

        if (onSlotButtonClicked != null)
        {
            onSlotButtonClicked(slotIndex, this);
        }
    }

    private void OnCancelButtonClicked()
    {
        Hide();

        if (onCancelButtonClicked != null)
        {
            onCancelButtonClicked(this);
        }
    }
}
