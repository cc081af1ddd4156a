/*
 * Runs a wardrobe screen with tabs of unlocked clothing icons in a grid, plus a player preview
 * that can be rotated. Show(Wardrobe) stores the target, shows the canvas, frees the cursor and
 * disables gameplay input, and one frame later opens the Hat tab. Each tab change rebuilds the
 * grid: old icons are destroyed, one UIClothingIcon is made per unlocked piece, explicit
 * controller navigation is wired among them and the Apply and Back buttons, and empty placeholders
 * pad the grid up to minIconSlots. Clicking an icon calls Wardrobe.TryOn. Update turns the
 * LookDeltaX axis into preview rotation. The LB and RB buttons cycle tabs and are shown only for
 * joysticks.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Rewired;

/// <summary>
/// A grid button that remembers one clothing prefab and reports it through onClothingButtonClicked
/// when clicked.
/// </summary>
[DisallowMultipleComponent]
public class UIClothingIcon : MonoBehaviour
{
    [SerializeField]
    private Button button;

    [SerializeField]
    private Image image;

    public System.Action<ClothingPiece> onClothingButtonClicked;

    private ClothingPiece clothingPiecePrefab;

    private void Start()
    {
        if (button)
        {
            // The listener is added in Start, so clicks are only forwarded after the icon's first
            // frame.
            button.onClick.AddListener(OnButtonClicked);
        }
    }

    /// <summary>
    /// A null prefab is stored but leaves the current sprite unchanged.
    /// </summary>
    public void Assign(ClothingPiece clothingPiecePrefab)
    {
        this.clothingPiecePrefab = clothingPiecePrefab;

        if (clothingPiecePrefab)
        {
            image.sprite = clothingPiecePrefab.GetIconSprite();
        }
    }

    private void OnButtonClicked()
    {
        // Passes the stored prefab, which can be null if Assign was given null.
        onClothingButtonClicked?.Invoke(this.clothingPiecePrefab);
    }
}

public class UIPlayerBasedGameplayWardrobeCanvas : UIPlayerBasedCanvas
{
    /// <summary>
    /// Multiplier applied to the axis value before it is added to the wardrobe's target rotation.
    /// </summary>
    private const float RotatePlayer = 5.0f;

    /// <summary>
    /// The grid is padded with empty placeholders until it holds at least this many entries.
    /// </summary>
    [SerializeField]
    private int minIconSlots = 12;

    [SerializeField]
    private UIClothingIcon uiClothingIconPrefab;

    [SerializeField]
    private GameObject uiEmptyClothingIconPrefab;

    [SerializeField]
    private Transform content;

    [SerializeField]
    private GridLayoutGroup gridLayout;

    [SerializeField]
    private RawImage playerImage;

    [SerializeField]
    private Button applyButton;

    [SerializeField]
    private Button backButton;

    [SerializeField]
    private Button lbButton;

    [SerializeField]
    private Button rbButton;

    /// <summary>
    /// tabButtons[i] stands for the selection value i + 1, so enum value 0 has no tab.
    /// </summary>
    [SerializeField]
    private Button[] tabButtons;

    private ClothingSelectionType selectionType;
    private Wardrobe wardrobe;
    /// <summary>
    /// Holds both clothing icons and empty placeholders, so DestroyAllIcons clears both.
    /// </summary>
    private List<GameObject> clothingIconInstances = new List<GameObject>();

    /// <summary>
    /// Reused by every mouse raycast in Update, so nothing is allocated per frame.
    /// </summary>
    private PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
    private List<RaycastResult> results = new List<RaycastResult>();

    protected override void Awake()
    {
        base.Awake();

        if (lbButton)
        {
            // The bumper buttons play their submit sound by hand, then cycle the tab. OnLBPressed
            // and OnRBPressed reach this same listener through OnSubmit.
            lbButton.onClick.AddListener(() =>
            {
                UIButtonSound buttonSound = lbButton.GetComponent<UIButtonSound>();
                if (buttonSound)
                {
                    buttonSound.PlaySubmit();
                }

                PreviousSelection();
            });
        }

        if (rbButton)
        {
            rbButton.onClick.AddListener(() =>
            {
                UIButtonSound buttonSound = rbButton.GetComponent<UIButtonSound>();
                if (buttonSound)
                {
                    buttonSound.PlaySubmit();
                }

                NextSelection();
            });
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Registered only while enabled. Applying settings rebuilds the current tab.
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        SaveGameManager.onApplySettings -= OnApplySettings;
    }

    private void OnApplySettings()
    {
        Refresh();
    }

    /// <summary>
    /// The wardrobe is stored even when already showing, so a repeat call only changes the target,
    /// without running Show again or changing the cursor or input.
    /// </summary>
    public void Show(Wardrobe wardrobe)
    {
        this.wardrobe = wardrobe;
        if (IsShowing())
        {
            return;
        }

        Show();

        SetCursorVisible(true);
        SetGameplayInputEnabled(false);
    }

    public override void Show()
    {
        base.Show();

        // The first grid is built a frame later, by CallNextFrame, which selects the Hat tab.
        StartCoroutine(CallNextFrame());

        AddLBPressedCallback(OnLBPressed);
        AddRBPressedCallback(OnRBPressed);

        // Sets the bumper button visibility right away, without waiting for a controller change.
        OnActiveControllerTypeChanged(GetActiveControllerType());

        if (playerImage && wardrobe)
        {
            // The preview image shows the wardrobe's player render texture.
            playerImage.texture = wardrobe.GetPlayerRenderTexture();
        }
    }

    private void Refresh()
    {
        SetSelection(selectionType);
    }

    protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);

        OnActiveControllerTypeChanged(controllerType);
    }

    private void OnActiveControllerTypeChanged(ControllerType controllerType)
    {
        if (controllerType == ControllerType.Joystick)
        {
            if (lbButton)
            {
                lbButton.gameObject.SetActive(true);
            }

            if (rbButton)
            {
                rbButton.gameObject.SetActive(true);
            }
        }
        else
        {
            if (lbButton)
            {
                lbButton.gameObject.SetActive(false);
            }

            if (rbButton)
            {
                rbButton.gameObject.SetActive(false);
            }
        }
    }

    private void OnRBPressed()
    {
        if (rbButton)
        {
            rbButton.OnSubmit(null);
        }
    }

    private void OnLBPressed()
    {
        if (lbButton)
        {
            lbButton.OnSubmit(null);
        }
    }

    /// <summary>
    /// Guarded, so a repeat call does not remove callbacks twice or flip the cursor and input state
    /// again.
    /// </summary>
    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        DestroyAllIcons();

        RemoveLBPressedCallback(OnLBPressed);
        RemoveRBPressedCallback(OnRBPressed);

        base.Hide();

        SetCursorVisible(false);
        SetGameplayInputEnabled(true);
    }

    public void Apply()
    {
        wardrobe?.Apply();
    }

    public void Back()
    {
        wardrobe?.Back();
    }

    /// <summary>
    /// With mouse or keyboard, rotation happens only while the left button is held and a UI raycast
    /// hits the preview image's own object. Otherwise the method returns without rotating. Joystick
    /// input always rotates. Mouse input is scaled ten times more: an axis value of 0.2 adds 0.2 *
    /// 10 * 5 = 10 to the rotation for the mouse, but only 1 for a joystick.
    /// </summary>
    private void Update()
    {
        Player player = GetRewiredPlayer();
        if (player != null)
        {
            float valueX;
            if (GetActiveControllerType() != ControllerType.Joystick)
            {
                bool isMouseOverImage = false;
                if (Input.GetMouseButton(0) && playerImage)
                {
                    eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                    results.Clear();

                    EventSystem.current.RaycastAll(eventDataCurrentPosition, results);
                    for (int i = 0; i < results.Count; i++)
                    {
                        // Only a hit on the preview object itself counts; a hit on its children
                        // does not.
                        if (results[i].gameObject == playerImage.gameObject)
                        {
                            isMouseOverImage = true;
                        }
                    }
                }

                if (!isMouseOverImage)
                {
                    return;
                }
                valueX = player.GetAxisRelative("LookDeltaX", 50.0f) * 10.0f;
            }
            else
            {
                valueX = player.GetAxisRelative("LookDeltaX", 50.0f);
            }

            if (wardrobe)
            {
                wardrobe.SetTargetRotationValue(wardrobe.GetTargetRotationValue() + (valueX * RotatePlayer));
            }
        }
    }

    public void ShowHats()
    {
        SetSelection(ClothingSelectionType.Hat);
    }

    public void ShowTops()
    {
        SetSelection(ClothingSelectionType.Top);
    }

    public void ShowBottoms()
    {
        SetSelection(ClothingSelectionType.Bottom);

    }

    public void ShowOutfits()
    {
        SetSelection(ClothingSelectionType.Outfit);
    }

    /// <summary>
    /// Records the tab first, so Refresh and the next or previous steps work from it even when no
    /// wardrobe is set. Icons are rebuilt only when a wardrobe exists, while tab sprites and first
    /// selection are always updated.
    /// </summary>
    public void SetSelection(ClothingSelectionType selectionType)
    {
        this.selectionType = selectionType;

        if (wardrobe)
        {
            DestroyAllIcons();

            List<ClothingPiece> clothingPieces = wardrobe.GetUnlockClothingPrefabs(this.playerController, selectionType);
            CreateButtonIcons(clothingPieces);
        }

        int selectionValue = (byte)selectionType;
        for (int i = 0; i < tabButtons.Length; i++)
        {
            Button button = tabButtons[i];
            if (button)
            {
                Image image = button.GetComponent<Image>();
                if (image)
                {
                    // The tab for selectionValue − 1 gets its highlighted sprite and every other
                    // tab gets its disabled sprite. For example, value 1 highlights tabButtons[0].
                    image.sprite = (selectionValue - 1) == i ? button.spriteState.highlightedSprite : button.spriteState.disabledSprite;
                }
            }
        }

        SetFirstSelected();
    }

    /// <summary>
    /// With N enum values, this cycles through values 1 to N − 2. For example, with 6 values, 4
    /// becomes 5, which is ≥ 5, so it wraps to 1. Values 0 and N − 1 are never reached this way.
    /// </summary>
    public void NextSelection()
    {
        int selectionValue = (byte)selectionType;
        selectionValue += 1;
        if (selectionValue >= System.Enum.GetValues(typeof(ClothingSelectionType)).Length - 1)
        {
            selectionValue = 1;
        }
        selectionType = (ClothingSelectionType)(byte)selectionValue;

        SetSelection(selectionType);
    }

    public void PreviousSelection()
    {
        // Counts down and wraps from 1 to N − 2, the last value NextSelection reaches.
        int selectionValue = (byte)selectionType;
        selectionValue -= 1;
        if (selectionValue <= 0)
        {
            selectionValue = System.Enum.GetValues(typeof(ClothingSelectionType)).Length - 2;
        }
        selectionType = (ClothingSelectionType)(byte)selectionValue;

        SetSelection(selectionType);
    }

    /// <summary>
    /// If either prefab is missing, it returns without creating anything, not even placeholders.
    /// </summary>
    private void CreateButtonIcons(List<ClothingPiece> clothingPieces)
    {
        if (!uiClothingIconPrefab || !uiEmptyClothingIconPrefab)
        {
            return;
        }

        for (int i = 0; i < clothingPieces.Count; ++i)
        {
            ClothingPiece clothingData = clothingPieces[i];

            UIClothingIcon uiClothingIcon = GameObject.Instantiate(uiClothingIconPrefab, content, false);
            if (uiClothingIcon)
            {
                uiClothingIcon.Assign(clothingData);
                uiClothingIcon.onClothingButtonClicked += OnClothingButtonClicked;

                clothingIconInstances.Add(uiClothingIcon.gameObject);
            }
        }

        // Handle controller nav stuff
        HandleControllerSupport(clothingIconInstances);

        while (clothingIconInstances.Count < minIconSlots)
        {
            GameObject uiEmptyClothingIcon = GameObject.Instantiate(uiEmptyClothingIconPrefab, content, false);
            if (uiEmptyClothingIcon)
            {
                clothingIconInstances.Add(uiEmptyClothingIcon);
            }
        }
    }

    /// <summary>
    /// Gives each icon explicit left, right, up and down targets from its grid position, taking the
    /// column count from the grid layout. Missing neighbours fall back to the Apply button on the
    /// left and to the Back button on the right, up and down. The Apply and Back buttons then link
    /// to the first and last icons.
    /// </summary>
    private void HandleControllerSupport(List<GameObject> buttons)
    {
        // Helper function to get a button at a specific index
        Button GetButtonAtIndex(int index)
        {
            if (index < 0 || index >= buttons.Count)
            {
                return null;
            }

            GameObject instance = buttons[index];
            if (instance)
            {
                return instance.GetComponentInChildren<Button>();
            }
            return null;
        }

        // Calculate grid dimensions
        Vector2Int columnRows = gridLayout.GetColumRowCount();
        int numColumns = columnRows.x;

        // Iterate over each button in the grid
        for (int i = 0; i < buttons.Count; ++i)
        {
            GameObject instance = buttons[i];
            if (!instance)
            {
                continue;
            }

            Button button = instance.GetComponentInChildren<Button>();
            if (!button)
            {
                continue;
            }

            Selectable left = null;
            Selectable right = null;
            Selectable up = null;
            Selectable down = null;

            // Determine column and row positions
            int column = i % numColumns;

            // First column
            if (column == 0)
            {
                left = GetButtonAtIndex(i + numColumns > buttons.Count ? buttons.Count : i + numColumns);
                if (!left)
                {
                    left = applyButton;
                }

                right = GetButtonAtIndex(i + 1);
                if (!right)
                {
                    right = backButton;
                }
            }
            else if (column >= numColumns - 1)
            {
                left = GetButtonAtIndex(i - 1);
                if (!left)
                {
                    left = applyButton;
                }

                // The last column always sends right to the Back button, never wrapping to the
                // next row.
                right = backButton;
            }
            else
            {
                left = GetButtonAtIndex(i - 1);
                if (!left)
                {
                    left = applyButton;
                }

                right = GetButtonAtIndex(i + 1);
                if (!right)
                {
                    right = backButton;
                }
            }

            up = GetButtonAtIndex(i - numColumns);
            if (!up)
            {
                up = backButton;
            }

            down = GetButtonAtIndex(i + numColumns);
            // When nothing sits directly below, the loop ends on the index of the first button in
            // the next row, i+numColumns-column, if that exists.
            if (!down)
            {
                // For example, with 4 columns and 6 buttons at i = 3, index 7 is missing, so the
                // loop tries 6, then 5, then 4, and keeps button 4. The last try wins even when it
                // is null.
                for (int p = 1; p <= column; p++)
                {
                    down = GetButtonAtIndex((i + numColumns) - p);
                }
            }

            if (!down)
            {
                down = backButton;
            }

            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnLeft = left;
            nav.selectOnRight = right;
            nav.selectOnUp = up;
            nav.selectOnDown = down;

            button.navigation = nav;
        }

        // The Apply button steps right and down to the first icon and up to the last. With no
        // icons, right falls back to Back, and up and down stay null.
        if (applyButton)
        {
            Navigation nav = applyButton.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnLeft = backButton;
            nav.selectOnRight = GetButtonAtIndex(0);
            if (!nav.selectOnRight)
            {
                nav.selectOnRight = backButton;
            }
            nav.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
            nav.selectOnDown = GetButtonAtIndex(0);

            applyButton.navigation = nav;
        }

        if (backButton)
        {
            Navigation nav = backButton.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnRight = applyButton;
            // With no icons, the left target falls back to the Back button itself.
            nav.selectOnLeft = GetButtonAtIndex(0);
            if (!nav.selectOnLeft)
            {
                nav.selectOnLeft = backButton;
            }
            nav.selectOnUp = GetButtonAtIndex(buttons.Count - 1);
            nav.selectOnDown = GetButtonAtIndex(0);

            backButton.navigation = nav;
        }
    }

    private void OnClothingButtonClicked(ClothingPiece clothingPiece)
    {
        if (wardrobe)
        {
            // Trying on is done only through the wardrobe; nothing happens when none is set.
            wardrobe.TryOn(clothingPiece);
        }
    }

    private void DestroyAllIcons()
    {
        for (int i = 0; i < clothingIconInstances.Count; ++i)
        {
            GameObject iconInstance = clothingIconInstances[i];
            if (iconInstance)
            {
                GameObject.Destroy(iconInstance);
            }
        }

        // The list is cleared after destroying, so it never holds objects that are pending
        // destruction.
        clothingIconInstances.Clear();
    }

    /// <summary>
    /// Waits one frame, then opens the Hat tab, which also builds the grid.
    /// </summary>
    private System.Collections.IEnumerator CallNextFrame()
    {
        yield return null;

        SetSelection(ClothingSelectionType.Hat);
    }
}
