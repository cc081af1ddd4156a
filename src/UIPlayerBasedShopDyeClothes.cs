/*
 * Drives a clothing dye screen in which three HSV sliders set the colour of the clothing piece
 * selected on the DyeShop passed to Show, while a render of the player can be turned by dragging
 * over it with the mouse or by the joystick look axis. Tab buttons pick hat, top or bottom, and
 * the tabs list chains them so lbButton and rbButton step backwards and forwards through them,
 * wrapping at each end. Slider edits flow through OnColourChanged into the shop. Choosing a piece
 * flows the other way: its current colour is read back into the sliders by SetColour. Most
 * handlers do nothing until Show has stored a shop.
 */
using Crosstales.Common.Util;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPlayerBasedShopDyeClothes : UIPlayerBasedElement
{
    /// <summary>
    /// Holds hat, top and bottom in that order; this order is the cycling order used by the
    /// lbButton and rbButton handlers.
    /// </summary>
    private readonly List<Button> tabs = new List<Button>();

    [Header("Miscs")]
    [SerializeField] private RawImage playerRenderImage;

    [SerializeField] private TextMeshProUGUI costText;

    [Header("Buttons")]
    [SerializeField] private RectTransform buttonsParent;

    [SerializeField] private Button cancelButton;
    [SerializeField] private Button buyButton;
    [SerializeField] private Button hatButton;
    [SerializeField] private Button topButton;
    [SerializeField] private Button bottomButton;
    [SerializeField] private Button lbButton;
    [SerializeField] private Button rbButton;
    [SerializeField] private Button defaultButton;

    [Header("Sliders")]
    [SerializeField]
    private Slider hueSlider;

    [SerializeField]
    private Slider saturationSlider;

    [SerializeField]
    private Slider valueSlider;

    [SerializeField]
    private RawImage hueSliderBackground;

    [SerializeField]
    private RawImage saturationSliderBackground;

    [SerializeField]
    private RawImage valueSliderBackground;

    /// <summary>
    /// Created on first use and then reused, being repainted each time the hue changes.
    /// </summary>
    private Texture2D saturationTexture;

    /// <summary>
    /// The tab currently drawn as selected. SetTab deselects it before selecting the next tab, and
    /// the lbButton and rbButton handlers find their starting index from it.
    /// </summary>
    private Button previousTabButton;

    /// <summary>
    /// The pointer event and the results list are kept as fields and reused by the raycast in
    /// Update rather than built each frame.
    /// </summary>
    private PointerEventData eventDataCurrentPosition = new PointerEventData(EventSystem.current);
    private List<RaycastResult> results = new List<RaycastResult>();

    private UIPlayerBasedShopDyeCanvas dyeCanvas;
    private DyeShop dyeShop;

    /// <summary>
    /// Scales the per-frame look delta into change of the shop's target rotation value.
    /// </summary>
    private const float RotatePlayer = 5.0f;

    protected override void Awake()
    {
        base.Awake();

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }

        if (buyButton)
        {
            buyButton.onClick.AddListener(OnBuyButtonClicked);
        }

        if (hatButton)
        {
            hatButton.onClick.AddListener(OnHatButtonClicked);
        }

        if (topButton)
        {
            topButton.onClick.AddListener(OnTopButtonClicked);
        }

        if (bottomButton)
        {
            bottomButton.onClick.AddListener(OnBottomButtonClicked);
        }

        if (defaultButton)
        {
            defaultButton.onClick.AddListener(OnDefaultButtonClicked);
        }

        tabs.Add(hatButton);
        tabs.Add(topButton);
        tabs.Add(bottomButton);

        for (int i = 0; i < tabs.Count; ++i)
        {
            Button tabButton = tabs[i];

            if (tabButton)
            {
                // The per-iteration local tabButton gives each lambda its own button. These
                // listeners come on top of the handlers added above, so a single click both
                // chooses the clothing piece and highlights the tab.
                tabButton.onClick.AddListener(() => { SetTab(tabButton); });
            }
        }

        if (lbButton)
        {
            lbButton.onClick.AddListener(OnLBButtonClicked);
        }

        if (rbButton)
        {
            rbButton.onClick.AddListener(OnRBButtonClicked);
        }

        if (hueSliderBackground)
        {
            // The hue and value gradients never change, so they are built once here; only the
            // saturation gradient depends on the current hue.
            hueSliderBackground.texture = CreateHueTexture();
        }

        if (valueSliderBackground)
        {
            valueSliderBackground.texture = CreateValueTexture();
        }

        // Paints the saturation gradient for the starting hue before the slider listeners exist,
        // so no colour is pushed to a shop at this point.
        SetSaturationColour(GetHueColour());

        if (hueSlider)
        {
            hueSlider.onValueChanged.AddListener(OnHueSliderChanged);
        }

        if (saturationSlider)
        {
            saturationSlider.onValueChanged.AddListener(OnSaturationSliderChanged);
        }

        if (valueSlider)
        {
            valueSlider.onValueChanged.AddListener(OnValueSliderChanged);
        }
    }

    public void Initialize(UIPlayerBasedShopDyeCanvas dyeCanvas)
    {
        this.dyeCanvas = dyeCanvas;
    }

    public void Show(DyeShop dyeShop)
    {
        // The base Show and its input setup run first. The shop is stored only after that.
        Show();

        this.dyeShop = dyeShop;

        if (playerRenderImage)
        {
            playerRenderImage.texture = dyeShop.GetPlayerRenderTexture();
        }

        if (dyeShop)
        {
            // When an outfit is worn, the tab buttons are hidden and the outfit is selected as a
            // whole instead of a hat, top or bottom.
            bool ignoreHat = dyeShop.IsWearingOutfit();

            if (buttonsParent)
            {
                buttonsParent.gameObject.SetActive(!ignoreHat);
            }
            // Show hat by default
            SetTab(hatButton);
            if (ignoreHat)
            {
                SetSelectedClothes(ClothingSelectionType.Outfit);
            }
            else
            {
                SetSelectedClothes(ClothingSelectionType.Hat);
            }
        }

        if (costText)
        {
            // Prints the shop's cost after a dollar sign. For example, a cost of 40 shows as
            // "$40".
            costText.text = "$" + dyeShop.GetCost();
        }
    }

    public void Hide(DyeShop dyeShop)
    {
        // The shop argument is not used; hiding only runs the parameterless Hide.
        Hide();
    }

    public override void Show()
    {
        base.Show();
        SetCursorVisible(true);
        SetGameplayInputEnabled(false);

        // Show adds these callbacks and Hide removes the same delegates, so the two must stay in
        // step.
        AddLBPressedCallback(OnLBPressed);
        AddRBPressedCallback(OnRBPressed);

        if (playerController)
        {
            playerController.SetMinimapVisible(false);
        }

        SetSelected(gameObject);

        CheckLBRBVisible();
    }

    public override void Hide()
    {
        base.Hide();
        SetCursorVisible(false);
        SetGameplayInputEnabled(true);

        RemoveLBPressedCallback(OnLBPressed);
        RemoveRBPressedCallback(OnRBPressed);

        if (playerController)
        {
            playerController.SetMinimapVisible(true);
        }
    }

    private void Update()
    {
        Rewired.Player rewiredPlayer = GetRewiredPlayer();

        if (rewiredPlayer != null)
        {
            float x;

            // Any controller other than a joystick takes the mouse path. It rotates only while the
            // left button is held over the player render image.
            if (GetActiveControllerType() != Rewired.ControllerType.Joystick)
            {
                // If we're using mouse, drag to rotate model
                bool wantsToRotate = false;
                if (Input.GetMouseButton(0) && playerRenderImage)
                {
                    eventDataCurrentPosition.position = new Vector2(Input.mousePosition.x, Input.mousePosition.y);

                    results.Clear();

                    EventSystem.current.RaycastAll(eventDataCurrentPosition, results);

                    // Any hit in the list counts, even when another UI element sits above the
                    // image.
                    for (int i = 0; i < results.Count; i++)
                    {
                        if (results[i].gameObject == playerRenderImage.gameObject)
                        {
                            wantsToRotate = true;
                        }
                    }
                }

                if (!wantsToRotate)
                {
                    return;
                }

                // The mouse delta gets an extra factor of 10 over the joystick path. For example,
                // a relative axis of 0.2 gives x = 2 here and then adds 2 × 5 = 10 to the target
                // rotation, while a joystick reading of 0.2 adds only 1.
                x = rewiredPlayer.GetAxisRelative("LookDeltaX", 50.0f) * 10.0f;
            }
            else
            {
                x = rewiredPlayer.GetAxisRelative("LookDeltaX", 50.0f);
            }

            if (dyeShop)
            {
                // Rotation accumulates on the shop's target value instead of being set absolutely,
                // so each frame adds its delta to the last one.
                dyeShop.SetTargetRotationValue(dyeShop.GetTargetRotationValue() + (x * RotatePlayer));
            }
        }
    }

    protected override void OnLastActiveControllerChanged(Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);

        // A switch between mouse and joystick updates whether the lbButton and rbButton are shown.
        CheckLBRBVisible();
    }

    private Texture2D CreateHueTexture()
    {
        // The seven stops run red, yellow, green, cyan, blue, magenta and back to red, so the 7×1
        // strip stretched under the slider follows hue 0 to 1. Clamp keeps the two red ends from
        // blending across the edge.
        Color[] pixelColours = new Color[7] { new Color(1, 0, 0), new Color(1, 1, 0), new Color(0, 1, 0), new Color(0, 1, 1), new Color(0, 0, 1), new Color(1, 0, 1), new Color(1, 0, 0) };

        Texture2D tex = new Texture2D(pixelColours.Length, 1);
        tex.name = "Hue Texture";
        tex.SetPixels(pixelColours);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.Apply();

        return tex;
    }

    private Texture2D CreateValueTexture()
    {
        Color[] pixelColours = new Color[2] { Color.black, Color.white };

        Texture2D tex = new Texture2D(pixelColours.Length, 1);
        tex.name = "Value Texture";
        tex.SetPixels(pixelColours);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.Apply();

        return tex;
    }

    private void SetSaturationColour(Color hueColor)
    {
        if (saturationTexture == null)
        {
            saturationTexture = new Texture2D(2, 1);
            saturationTexture.name = "Saturation Texture";
        }

        // The strip runs from white on the left to the full hue on the right, matching saturation
        // 0 to 1 at full value.
        Color[] pixelColours = new Color[2] { Color.white, hueColor };

        if (saturationTexture)
        {
            saturationTexture.SetPixels(pixelColours);
            saturationTexture.wrapMode = TextureWrapMode.Clamp;
            saturationTexture.Apply();
        }

        if (saturationSliderBackground)
        {
            saturationSliderBackground.texture = saturationTexture;
        }
    }

    private void CheckLBRBVisible()
    {
        // The two buttons are shown only for a joystick. If either reference is missing, neither
        // one is changed.
        if (GetActiveControllerType() == Rewired.ControllerType.Joystick)
        {
            if (lbButton && rbButton)
            {
                lbButton.gameObject.SetActive(true);
                rbButton.gameObject.SetActive(true);
            }
        }
        else
        {
            if (lbButton && rbButton)
            {
                lbButton.gameObject.SetActive(false);
                rbButton.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Set the current clothes item selection type
    /// </summary>
    /// <param name="selectionType">The clothing selection type to select</param>
    private void SetSelectedClothes(ClothingSelectionType selectionType)
    {
        if (dyeShop)
        {
            dyeShop.SetSelectedClothes(selectionType);
            // Loading the piece's colour into the sliders fires their change listeners, which
            // write that colour back to the shop.
            SetColour(dyeShop.GetCurrentClothingColor(playerController));
        }
    }

    private void SetTab(Button tabButton)
    {
        // A null tab is ignored, and the current highlight stays as it is.
        if (!tabButton)
        {
            return;
        }

        if (previousTabButton)
        {
            // The button's deselect and select handlers are called directly to move the
            // highlighted look from the old tab to the new one.
            previousTabButton.OnDeselect(new BaseEventData(EventSystem.current));
        }

        tabButton.OnSelect(new BaseEventData(EventSystem.current));

        previousTabButton = tabButton;
    }

    private void OnRBButtonClicked()
    {
        UIButtonSound buttonSound = rbButton.GetComponent<UIButtonSound>();
        if (buttonSound)
        {
            buttonSound.PlaySubmit();
        }

        // If no tab is current, IndexOf gives -1 and nothing happens. Otherwise the index moves
        // forward: from top (1) it goes to bottom (2), and from bottom (2) it wraps round to hat
        // (0).
        int currentTabIndex = tabs.IndexOf(previousTabButton);

        if (currentTabIndex >= 0 && currentTabIndex < tabs.Count)
        {
            currentTabIndex++;

            if (currentTabIndex >= tabs.Count)
            {
                currentTabIndex = 0;
            }

            Button tabButton = tabs[currentTabIndex];

            if (tabButton)
            {
                // Submitting the button fires its onClick, so the step runs the same SetTab and
                // clothing-selection listeners as a click.
                tabButton.OnSubmit(new BaseEventData(EventSystem.current));
            }
        }
    }

    private void OnLBButtonClicked()
    {
        UIButtonSound buttonSound = lbButton.GetComponent<UIButtonSound>();
        if (buttonSound)
        {
            buttonSound.PlaySubmit();
        }

        int currentTabIndex = tabs.IndexOf(previousTabButton);

        if (currentTabIndex >= 0 && currentTabIndex < tabs.Count)
        {
            // Stepping back from hat (0) gives -1, which wraps to the last tab, bottom (2).
            currentTabIndex--;

            if (currentTabIndex < 0)
            {
                currentTabIndex = tabs.Count - 1;
            }

            Button tabButton = tabs[currentTabIndex];

            if (tabButton)
            {
                tabButton.OnSubmit(new BaseEventData(EventSystem.current));
            }
        }
    }

    private void OnRBPressed()
    {
        if (rbButton)
        {
            // Routes the input callback through the button's submit, so it takes the same path,
            // sound included, as a click.
            rbButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    private void OnLBPressed()
    {
        if (lbButton)
        {
            lbButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    private void OnDefaultButtonClicked()
    {
        if (dyeShop)
        {
            // Resets the selected piece, then loads its colour back into the sliders.
            dyeShop.SetCurrentClothingToDefault();
        }

        SetColour(dyeShop.GetCurrentClothingColor(playerController));
    }

    private void OnBottomButtonClicked()
    {
        SetSelectedClothes(ClothingSelectionType.Bottom);
    }

    private void OnTopButtonClicked()
    {
        SetSelectedClothes(ClothingSelectionType.Top);
    }

    private void OnHatButtonClicked()
    {
        SetSelectedClothes(ClothingSelectionType.Hat);
    }

    private void OnHueSliderChanged(float hue)
    {
        // The saturation strip is repainted from the new hue before the combined colour goes to
        // the shop.
        SetSaturationColour(GetHueColour());

        OnColourChanged();
    }

    private void OnSaturationSliderChanged(float saturation)
    {
        OnColourChanged();
    }

    private void OnValueSliderChanged(float value)
    {
        OnColourChanged();
    }

    private void OnColourChanged()
    {
        if (dyeShop)
        {
            dyeShop.SetCurrentClothingColor(GetHSVColour());
        }
    }

    private void OnBuyButtonClicked()
    {
        if (dyeShop)
        {
            dyeShop.Buy(playerController);
        }
    }

    private void OnCancelButtonClicked()
    {
        if (dyeShop)
        {
            dyeShop.CancelDyeShop(playerController);
        }
    }

    public Color GetHueColour()
    {
        // Gives the pure hue at full saturation and value, or white when no hue slider is set.
        if (!(hueSlider == null))
        {
            return Color.HSVToRGB(hueSlider.value, 1.0f, 1.0f);            
        }

        return Color.white;
    }

    public Color GetHSVColour()
    {
        // White is returned unless all three sliders are set.
        if (!(hueSlider == null) && !(saturationSlider == null) && !(valueSlider == null))
        {
            return Color.HSVToRGB(hueSlider.value, saturationSlider.value, valueSlider.value);
        }

        return Color.white;
    }

    public void SetColour(Color color)
    {
        float newH, newS, newV;

        // For example, pure red (1, 0, 0) converts to h 0, s 1, v 1. Each slider assignment that
        // changes a value fires that slider's listener, so the shop gets up to three updates, and
        // the earlier ones mix new and old components.
        Color.RGBToHSV(color, out newH, out newS, out newV);

        if (hueSlider)
        {
            hueSlider.value = newH;
        }

        if (saturationSlider)
        {
            saturationSlider.value = newS;
        }

        if (valueSlider)
        {
            valueSlider.value = newV;
        }
    }
}
