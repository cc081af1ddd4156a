/*
 * Presents one character preview per player slot of a loaded save and reports which slot index the
 * user picks. Show stores the save info and callbacks, and Refresh spawns a CharacterUIRenderer
 * per slot and feeds its render texture to the matching UISavePlayerSlot. Slot presses then arrive
 * through OnPressed. Hide destroys those renderers, restores the previously selected UI object,
 * releases the player's cursor and resumes input, so every Show needs a matching Hide.
 */
using Rewired;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UISavePlayerSelector : UIElement
{
    [SerializeField] private CharacterUIRenderer characterUIRendererPrefab = null;

    /// <summary>
    /// Refresh requires this array's length to equal the save's playerPersistentDatas length; four
    /// entries by default.
    /// </summary>
    [SerializeField] private UISavePlayerSlot[] playerSlots = new UISavePlayerSlot[4];

    [SerializeField] Button backButton = null;

    private SaveSlotInfoData saveSlotInfoData = null;

    private List<CharacterUIRenderer> playerSlotsRenderers = new List<CharacterUIRenderer>();

    private System.Action<int> onSelectedIndex = null;
    private System.Action onBackButtonPressed = null;

    private PlayerController playerController = null;

    /// <summary>
    /// The UI object that was selected before Show, reselected when the selector closes.
    /// </summary>
    private GameObject previousSelected = null;

    protected override void Awake()
    {
        base.Awake();

        if (backButton)
        {
            backButton.onClick.AddListener(OnBackButtonClicked);
        }

        for(int i = 0; i < playerSlots.Length; i++)
        {
            if (playerSlots[i])
            {
                playerSlots[i].onPressed += OnPressed;
            }
        }
    }

    public void Show(SaveSlotInfoData saveSlotInfoData, System.Action<int> onSelectedIndex, PlayerController playerController = null, System.Action onBackButtonPressed = null)
    {
        // Returning early while already open keeps the current callbacks and renderers from being
        // replaced mid-selection.
        if (IsShowing())
        {
            return;
        }

        previousSelected = GetSelected();
        this.onBackButtonPressed = onBackButtonPressed;
        this.onSelectedIndex = onSelectedIndex;
        this.saveSlotInfoData = saveSlotInfoData;
        this.playerController = playerController;
        Refresh();
        Show();
    }
    public override void Hide()
    {
        base.Hide();

        PreHide();

        // onBackButtonPressed is not cleared here, which lets OnBackButtonClicked still invoke it
        // after calling Hide.
        onSelectedIndex = null;
        
        if(playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if(inputManager)
            {
                inputManager.HideCursor(this);
            }
            playerController = null;
        }

        Clear();
        ResumeInput();
    }

    private void PreHide()
    {
        if (previousSelected)
        {
            SetSelected(previousSelected);
        }
    }

    public override void Show()
    {
        base.Show();

        if (playerController)
        {
            PlayerControllerInputManager inputManager = playerController.GetPlayerControllerInputManager();
            if (inputManager)
            {
                inputManager.ShowCursor(this);
            }
        }

        PauseInput();
    }

    private void Refresh()
    {
        // Logs and builds no previews when the info is missing or not yet loaded.
        if (saveSlotInfoData == null || !saveSlotInfoData.IsLoaded())
        {
            Debug.LogError("Save slot info must be loaded before using player selector");
            return;
        }

        Clear();

        if (saveSlotInfoData.playerPersistentDatas.Length != playerSlots.Length)
        {
            Debug.LogError("Mismatched length, the player slots and save slots don't match lengths");
            return;
        }

        if (characterUIRendererPrefab)
        {
            for (int i = 0; i < playerSlots.Length; i++)
            {
                if (playerSlots[i])
                {
                    // Each preview is placed at (10000, 10000, 10000), well away from the origin,
                    // and the user sees it only through the render texture handed to the slot.
                    CharacterUIRenderer characterRenderer = GameObject.Instantiate(characterUIRendererPrefab, new Vector3(10000, 10000, 10000), Quaternion.identity);
                    if (characterRenderer)
                    {
                        // A slot with no persistent data still gets a preview, drawn with the
                        // renderer's default clothes.
                        if (saveSlotInfoData.playerPersistentDatas[i] != null)
                        {
                            characterRenderer.SetClothes(saveSlotInfoData.playerPersistentDatas[i].CurrentClothes);
                        }
                        playerSlots[i].Set(i, characterRenderer.GetRenderTexture());
                        playerSlotsRenderers.Add(characterRenderer);
                    }
                }
            }
        }
    }

    private void Clear()
    {
        for (int i = 0; i < playerSlotsRenderers.Count; i++)
        {
            if (playerSlotsRenderers[i])
            {
                Object.Destroy(playerSlotsRenderers[i].gameObject);
            }
        }

        playerSlotsRenderers.Clear();
    }

    private void OnPressed(int playerCharacterSlotIndex)
    {
        // Selection is restored and previousSelected cleared before the callback, so the PreHide
        // inside Hide does not reselect it after the callback may have moved focus.
        PreHide();
        previousSelected = null;
        // Invoked before Hide because Hide clears onSelectedIndex.
        onSelectedIndex?.Invoke(playerCharacterSlotIndex);
        Hide();
    }

    private void OnBackButtonClicked()
    {
        Hide();
        onBackButtonPressed?.Invoke();
    }
}
