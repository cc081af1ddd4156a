/*
 * Runs the pet adoption screen for a PetShopDisplay. Show(PetShopDisplay) stores the display, then
 * fills the render, price, description, default name and HSV sliders from it. Slider edits repaint
 * the saturation strip and push the combined colour to the display. Buying first checks money,
 * then the name is run through the Crosstales bad-word filter, then a slot picker opens, and only
 * the picker's callback builds the PetData and completes the purchase. While open, the screen
 * frees the cursor, blocks gameplay input, shows the money readout and hides and locks the
 * minimap; Hide undoes each of these.
 */
using Crosstales.BWF;
using Crosstales.BWF.Util;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIPlayerBasedShopPetAdoption : UIPlayerBasedElement
{
    [Header("Basic")]
    [SerializeField]
    private RawImage pet3DImage;

    [SerializeField]
    private TMP_InputField petNameField;

    [SerializeField]
    private TextMeshProUGUI priceText;

    [SerializeField]
    private Button buyButton;

    [SerializeField]
    private Button cancelButton;

    [SerializeField]
    private Text petDescription;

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

    private Texture2D saturationTexture;

    private PetShopDisplay shopDisplay;

    protected override void Awake()
    {
        base.Awake();

        if (petNameField)
        {
            // The typed pet name is capped at 15 characters.
            petNameField.characterLimit = 15;
        }

        if (buyButton)
        {
            buyButton.onClick.AddListener(OnBuyButtonClicked);
        }

        if (cancelButton)
        {
            cancelButton.onClick.AddListener(OnCancelButtonClicked);
        }

        if (hueSliderBackground)
        {
            hueSliderBackground.texture = CreateHueTexture();
        }

        if (valueSliderBackground)
        {
            valueSliderBackground.texture = CreateValueTexture();
        }

        // Paints the saturation strip for the starting hue before the slider listeners are added,
        // so nothing reaches a display yet.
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

    public void Show(PetShopDisplay shopDisplay)
    {
        // The display must be stored before Show runs, because Show reads everything from it.
        this.shopDisplay = shopDisplay;
        Show();
    }

    public void Hide(PetShopDisplay shopDisplay)
    {
        Hide();
    }

    public override void Show()
    {
        base.Show();

        if (shopDisplay)
        {
            if (pet3DImage)
            {
                pet3DImage.texture = shopDisplay.GetRenderTexture();
            }

            // Loading the pet's colour into the sliders fires their listeners, which write the
            // same colour back to the display.
            SetColour(shopDisplay.GetPetColour());

            if (priceText)
            {
                // A cost of 0 shows "Free". Any other cost shows after a dollar sign, for example
                // 250 as "$250".
                if (shopDisplay.GetPetCost() == 0)
                {
                    priceText.text = "Free";
                }
                else
                {
                    priceText.text = "$" + shopDisplay.GetPetCost();
                }
            }

            if (petDescription)
            {
                petDescription.text = shopDisplay.GetPetDescription();
            }

            if (petNameField)
            {
                petNameField.text = shopDisplay.GetPetDefaultName();
            }
        }

        SetGameplayInputEnabled(false);
        SetCursorVisible(true);

        // The same instance is passed to ShowMoney here and to HideMoney in Hide.
        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas gameplayGenericCanvas = gameplayCanvas.GetGenericCanvas();

            if (gameplayGenericCanvas)
            {
                gameplayGenericCanvas.ShowMoney(this);
            }
        }

        if (playerController)
        {
            playerController.SetMinimapVisible(false);
            // The minimap is hidden and locked with this element as the key, and Hide unlocks it
            // with the same key before showing it again.
            playerController.LockMinimap(this);
        }
    }

    public override void Hide()
    {
        base.Hide();

        SetGameplayInputEnabled(true);
        SetCursorVisible(false);

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGenericCanvas gameplayGenericCanvas = gameplayCanvas.GetGenericCanvas();

            if (gameplayGenericCanvas)
            {
                gameplayGenericCanvas.HideMoney(this);
            }
        }

        if (playerController)
        {
            playerController.UnlockMinimap(this);
            playerController.SetMinimapVisible(true);
        }
    }

    private void OnBuyButtonClicked()
    {
        // Nothing happens unless the player, display and player UI are all present.
        if (!playerController || !shopDisplay || !playerBasedUI)
        {
            return;
        }

        if (shopDisplay.CanAfford(playerController))
        {
            // A flagged name is replaced in the field by its filtered text, and the purchase stops
            // at the prompt. Pressing buy again runs the checks on the filtered name.
            if (BWFManager.Instance.Contains(petNameField.text))
            {
                petNameField.text = BWFManager.Instance.ReplaceAll(petNameField.text);

                UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();

                if (promptCanvas)
                {
                    promptCanvas.ShowPrompt("Bad word", "Pet name contains a bad word",
                        new PromptButtonAction("Ok"));
                }
            }
            else
            {
                UIPlayerBasedPromptCanvas promptCanvas = playerBasedUI.GetUIPromptCanvas();

                if (promptCanvas)
                {
                    // The purchase completes only in OnPurchaseSlotPickerPicked, once the player
                    // picks a slot.
                    promptCanvas.ShowPetPicker("Pick a slot to keep your new pet!", OnPurchaseSlotPickerPicked);
                }
            }
        }
        else
        {
            playerBasedUI.GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this",
                   new PromptButtonAction("Ok"));
        }
    }

    private void OnPurchaseSlotPickerPicked(int slotIndex, UIPlayerBasedPromptPetSlotPicker ui)
    {
        if (shopDisplay)
        {
            // The pet's colour comes from the sliders and its name from the field as they stand
            // when the slot is picked, not from when buy was pressed.
            PetData petData = new PetData();
            petData.petColor = GetHSVColour();

            if (petNameField)
            {
                petData.petName = petNameField.text;
            }

            shopDisplay.PurchasePet(playerController, petData, slotIndex);
        }

        // The picker is hidden even when no display is stored.
        if (ui)
        {
            ui.Hide();
        }
    }

    private void OnCancelButtonClicked()
    {
        if (shopDisplay)
        {
            shopDisplay.RequestStopShopping(playerController);
        }
    }

    private void OnHueSliderChanged(float hue)
    {
        // The saturation strip follows the new hue before the colour is sent to the display as a
        // preview.
        SetSaturationColour(GetHueColour());

        OnColourUpdated();
    }

    private void OnSaturationSliderChanged(float saturation)
    {
        OnColourUpdated();
    }

    private void OnValueSliderChanged(float value)
    {
        OnColourUpdated();
    }

    private void OnColourUpdated()
    {
        Color hsvColour = GetHSVColour();

        if (shopDisplay)
        {
            shopDisplay.SetPetColour(hsvColour);
        }
    }

    private Texture2D CreateHueTexture()
    {
        // The seven stops go round the hue circle from red back to red, so the stretched 7×1 strip
        // matches slider values 0 to 1.
        Color[] pixelColors = new Color[7] { new Color(1, 0, 0), new Color(1, 1, 0), new Color(0, 1, 0), new Color(0, 1, 1), new Color(0, 0, 1), new Color(1, 0, 1), new Color(1, 0, 0) };

        Texture2D tex = new Texture2D(pixelColors.Length, 1);
        tex.SetPixels(pixelColors);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.Apply();

        return tex;
    }

    private Texture2D CreateValueTexture()
    {
        Color[] pixelColors = new Color[2] { Color.black, Color.white };

        Texture2D tex = new Texture2D(pixelColors.Length, 1);
        tex.SetPixels(pixelColors);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.Apply();

        return tex;
    }

    private void SetSaturationColour(Color hueColor)
    {
        if (saturationTexture == null)
        {
            saturationTexture = new Texture2D(2, 1);
        }

        // White on the left through to the full hue on the right gives the saturation range 0 to 1
        // at full value.
        Color[] pixelColors = new Color[2] { Color.white, hueColor };

        if (saturationTexture)
        {
            saturationTexture.SetPixels(pixelColors);
            saturationTexture.wrapMode = TextureWrapMode.Clamp;
            saturationTexture.Apply();
        }

        if (saturationSliderBackground)
        {
            saturationSliderBackground.texture = saturationTexture;
        }
    }

    public Color GetHueColour()
    {
        if (!(hueSlider == null))
        {
            return Color.HSVToRGB(hueSlider.value, 1.0f, 1.0f);            
        }

        return Color.white;
    }

    public Color GetHSVColour()
    {
        // Unless all three sliders are set, white is returned.
        if (!(hueSlider == null) && !(saturationSlider == null) && !(valueSlider == null))
        {
            return Color.HSVToRGB(hueSlider.value, saturationSlider.value, valueSlider.value);
        }

        return Color.white;
    }

    public void SetColour(Color color)
    {
        // Each slider assignment that changes a value fires that slider's listener, so the display
        // may get up to three colour updates here.
        Color.RGBToHSV(color, out float hue, out float saturation, out float value);

        if (hueSlider)
        {
            hueSlider.value = hue;
        }

        if (saturationSlider)
        {
            saturationSlider.value = saturation;
        }

        if (valueSlider)
        {
            valueSlider.value = value;
        }
    }
}
