/*
 * Drives a per-player recycle-machine panel with a progress slider, a single button prompt and a
 * spinner prompt that switches between a mouse version and a gamepad version. Show methods store
 * the action name and turn prompts on, and Update then resolves glyph sprites again every frame so
 * they follow the player's current controller. The button prompt's visibility lives in its
 * GameObject, while the spinner's lives in bSpinnerActive. The spinner must therefore be hidden
 * through HideSpinnerPrompt rather than by deactivating its objects, or Update will turn them back
 * on.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIConstructionRecycleMachine : UIPlayerBasedCanvas
{
	[SerializeField] private Slider progressSlider;
	[SerializeField] private Image buttonImage;
	[SerializeField] private GameObject buttonGameObject;

	[SerializeField] private GameObject mouseSpinnerPrompt;
	[SerializeField] private GameObject gamepadSpinnerPrompt;
	[SerializeField] private Image gamepadSpinnerImage;

	private string buttonActionName;
	private string spinnerActionName;

	/// <summary>
	/// This flag, not the prompt objects, records whether the spinner is wanted; while it is true,
	/// UpdateControllerSpinnerPrompt reactivates whichever prompt fits the controller.
	/// </summary>
	private bool bSpinnerActive;

	protected override void Awake()
	{
		base.Awake();

		if(buttonGameObject)
		{
			buttonGameObject.SetActive(false);
		}

		if(mouseSpinnerPrompt)
		{
			mouseSpinnerPrompt.SetActive(false);
		}

		if(gamepadSpinnerPrompt)
		{
			gamepadSpinnerPrompt.SetActive(false);
		}
	}

	public void SetProgressValue(float value)
	{
		if(progressSlider)
		{
			progressSlider.value = value;
		}
	}

	public void ShowButtonPrompt(string actionName)
	{
		// The name is kept for Update, which redraws the glyph each frame while the image is
		// active in the hierarchy.
		buttonActionName = actionName;
		if(buttonGameObject)
		{
			buttonGameObject.SetActive(true);
			UpdateButtonPrompt();
		}
	}

	public void HideButtonPrompt()
	{
		if(buttonGameObject)
		{
			buttonGameObject.SetActive(false);
		}
	}

	public void ShowSpinnerPrompt(string actionName)
	{
		spinnerActionName = actionName;
		bSpinnerActive = true;
		UpdateControllerSpinnerPrompt();
	}

	public void HideSpinnerPrompt()
	{
		bSpinnerActive = false;

		if(mouseSpinnerPrompt)
		{
			mouseSpinnerPrompt.SetActive(false);
		}

		if(gamepadSpinnerPrompt)
		{
			gamepadSpinnerPrompt.SetActive(false);
		}
	}

	private void Update()
	{
		UpdateButtonPrompt();
		UpdateControllerSpinnerPrompt();
	}

	private void UpdateButtonPrompt()
	{
		if(buttonImage && buttonImage.gameObject.activeInHierarchy && !string.IsNullOrEmpty(buttonActionName))
		{
			buttonImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), buttonActionName);
		}
	}

	private void UpdateControllerSpinnerPrompt()
	{
		if (bSpinnerActive)
		{
			ControllerType activeControllerType = GetActiveControllerType();
			// Joystick and Custom controllers get the gamepad prompt with a glyph; any other type,
			// such as keyboard or mouse, gets the fixed mouse prompt, which has no glyph to
			// refresh.
			if (activeControllerType == ControllerType.Joystick || activeControllerType == ControllerType.Custom)
			{
				if (mouseSpinnerPrompt)
				{
					mouseSpinnerPrompt.SetActive(false);
				}

				if (gamepadSpinnerPrompt)
				{
					gamepadSpinnerPrompt.SetActive(true);
				}

				if (gamepadSpinnerImage && gamepadSpinnerImage.gameObject.activeInHierarchy && !string.IsNullOrEmpty(spinnerActionName))
				{
					gamepadSpinnerImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), spinnerActionName);
				}
			}
			else
			{
				if(mouseSpinnerPrompt)
				{
					mouseSpinnerPrompt.SetActive(true);
				}

				if(gamepadSpinnerPrompt)
				{
					gamepadSpinnerPrompt.SetActive(false);
				}
			}
		}
	}

	public bool IsShowingButtonPrompt()
	{
		// This uses activeInHierarchy, so it reads false when a parent is inactive, even after
		// ShowButtonPrompt was called.
		return buttonGameObject && buttonGameObject.activeInHierarchy;
	}

	public bool IsShowingSpinnerPrompt()
	{
		return bSpinnerActive;
	}
}
