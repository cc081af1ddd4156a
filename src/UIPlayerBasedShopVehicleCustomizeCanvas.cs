/*
 * Lets the player pick a vehicle colour with hue, saturation and value sliders, sending each
 * change to a VehicleCustomizeShopDisplay and passing buy and cancel on to it. Awake builds
 * gradient textures behind the sliders and hooks up the slider and button listeners. Show(display)
 * loads the display's current colour into the sliders and shows its cost. Moving the hue slider
 * also redraws the saturation gradient from white to the pure hue. While shown, money is displayed
 * and the minimap and input hints are hidden.
 */
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedShopVehicleCustomizeCanvas : UIPlayerBasedCanvas
{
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

	[Header("Buttons")]
	[SerializeField]
	private Button buyButton;

	[SerializeField]
	private Button cancelButton;

	[Header("Utils")]
	[SerializeField]
	private TextMeshProUGUI priceText;

	private Texture2D saturationTexture;

	private VehicleCustomizeShopDisplay customizeDisplay;

	protected override void Awake()
	{
		// This calls the base Awake.
		base.Awake();
		if (hueSliderBackground)
		{
			hueSliderBackground.texture = CreateHueTexture();
		}
		if (valueSliderBackground)
		{
			valueSliderBackground.texture = CreateValueTexture();
		}
		// The saturation gradient is drawn from whatever hue the slider holds at start-up.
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
		if (buyButton)
		{
			buyButton.onClick.AddListener(Buy);
		}
		if (cancelButton)
		{
			cancelButton.onClick.AddListener(Cancel);
		}
	}

	private void OnValueSliderChanged(float value)
	{
		OnColourChanged();
	}

	private void OnSaturationSliderChanged(float saturation)
	{
		OnColourChanged();
	}

	private void OnHueSliderChanged(float hue)
	{
		// The gradient is redrawn before the colour is sent, so the saturation bar always matches
		// the current hue.
		SetSaturationColour(GetHueColour());
		OnColourChanged();
	}

	private void OnColourChanged()
	{
		if (customizeDisplay)
		{
			customizeDisplay.SetColour(GetHSVColour());
		}
	}

	public void Show(VehicleCustomizeShopDisplay customizeDisplay)
	{
		// A null display returns early: nothing is shown, and the previously stored display stays.
		if (!customizeDisplay)
		{
			return;
		}
		// Set before SetColour, so each slider assignment that fires its listener sends the colour
		// built from the current slider values back to this display.
		this.customizeDisplay = customizeDisplay;
		SetCursorVisible(true);
		SetGameplayInputEnabled(false);
		SetColour(customizeDisplay.GetColour());
		if (priceText)
		{
			priceText.text = "$" + customizeDisplay.GetCost().ToString();
		}
		Show();
	}

	public void Hide(VehicleCustomizeShopDisplay customizeDisplay)
	{
		// The argument is not used; whichever display is stored is dropped.
		this.customizeDisplay = null;
		SetCursorVisible(false);
		SetGameplayInputEnabled(true);
		Hide();
	}

	/// <summary>
	/// Cursor and gameplay input are handled in Show(display), not here, so calling this overload
	/// alone leaves them unchanged.
	/// </summary>
	public override void Show()
	{
		base.Show();
		UIPlayerBasedGameplayCanvas uIGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
		if (uIGameplayCanvas)
		{
			UIPlayerBasedGameplayGenericCanvas genericCanvas = uIGameplayCanvas.GetGenericCanvas();
			if (genericCanvas)
			{
				genericCanvas.ShowMoney(this);
			}
		}
		if (playerController)
		{
			playerController.SetMinimapVisible(false);
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				playerControllerInputHint.HideInputHints(this);
			}
		}
	}

	public override void Hide()
	{
		base.Hide();
		UIPlayerBasedGameplayCanvas uIGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
		if (uIGameplayCanvas)
		{
			UIPlayerBasedGameplayGenericCanvas genericCanvas = uIGameplayCanvas.GetGenericCanvas();
			if (genericCanvas)
			{
				genericCanvas.HideMoney(this);
			}
		}
		if (playerController)
		{
			playerController.SetMinimapVisible(true);
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				playerControllerInputHint.ShowInputHints(this);
			}
		}
	}

	private void Cancel()
	{
		if (customizeDisplay)
		{
			customizeDisplay.Cancel(GetPlayerController());
		}
	}

	private void Buy()
	{
		if (customizeDisplay)
		{
			customizeDisplay.Buy(GetPlayerController());
		}
	}

	private Texture2D CreateHueTexture()
	{
		// Seven stops, from red through yellow, green, cyan, blue and magenta back to red, follow
		// HSV hue from 0 to 1, so a slider position matches the hue that HSVToRGB uses.
		Color[] pixelColors = new Color[7]
		{
			new Color(1f, 0f, 0f),
			new Color(1f, 1f, 0f),
			new Color(0f, 1f, 0f),
			new Color(0f, 1f, 1f),
			new Color(0f, 0f, 1f),
			new Color(1f, 0f, 1f),
			new Color(1f, 0f, 0f)
		};
		Texture2D texture2D = new Texture2D(pixelColors.Length, 1);
		texture2D.name = "HueTexture";
		texture2D.SetPixels(pixelColors);
		// Clamp stops the end pixels from blending with the opposite end when the texture is
		// sampled at its edges.
		texture2D.wrapMode = TextureWrapMode.Clamp;
		texture2D.Apply();
		return texture2D;
	}

	private Texture2D CreateValueTexture()
	{
		// Black to white matches value 0 to 1 at the slider ends.
		Color[] pixelColors = new Color[2] { Color.black, Color.white };
		Texture2D texture2D = new Texture2D(pixelColors.Length, 1);
		texture2D.name = "ValueTexture";
		texture2D.SetPixels(pixelColors);
		texture2D.wrapMode = TextureWrapMode.Clamp;
		texture2D.Apply();
		return texture2D;
	}

	private void SetSaturationColour(Color hueColor)
	{
		// Created on the first call and reused; each later call overwrites its two pixels, white
		// (saturation 0) and the full hue (saturation 1).
		if (saturationTexture == null)
		{
			saturationTexture = new Texture2D(2, 1);
			saturationTexture.name = "SaturationTexture";
		}
		Color[] colors = new Color[2]
		{
			Color.white,
			hueColor
		};
		if (saturationTexture)
		{
			saturationTexture.SetPixels(colors);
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
		if (hueSlider != null)
		{
			// Full saturation and value, so hue 0.5 gives cyan (0, 1, 1).
			return Color.HSVToRGB(hueSlider.value, 1f, 1f);
		}
		return Color.white;
	}

	public Color GetHSVColour()
	{
		// Falls back to white if any of the three sliders is missing.
		if (hueSlider != null && saturationSlider != null && valueSlider != null)
		{
			return Color.HSVToRGB(hueSlider.value, saturationSlider.value, valueSlider.value);
		}
		return Color.white;
	}

	public void SetColour(Color color)
	{
		// Example: pure red (1, 0, 0) gives H 0, S 1, V 1; a grey has saturation 0 and hue 0.
		Color.RGBToHSV(color, out var H, out var S, out var V);
		if (hueSlider)
		{
			hueSlider.value = H;
		}
		if (saturationSlider)
		{
			saturationSlider.value = S;
		}
		if (valueSlider)
		{
			valueSlider.value = V;
		}
	}
}
