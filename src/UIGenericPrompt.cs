/*
 * Builds a modal choice prompt at runtime: ShowPrompt clears old buttons, sets the texts, spawns
 * one prompt-button prefab per PromptButtonAction into the layout, links the buttons into a
 * left/right ring and selects the first. Each PromptButtonAction supplies a label and a click
 * callback. Showing records the current selection and pauses input; any button click hides the
 * prompt, which restores that selection, resumes input and destroys the spawned buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using Rewired;
using System.Collections.Generic;
using System;

public class PromptButtonAction
{
	protected string text = null;

	protected System.Action onClicked = null;

	public PromptButtonAction(string text, System.Action onClicked = null)
	{
		this.text = text;
		this.onClicked = onClicked;
	}

	public virtual void InitalizeButton(GameObject gameObject, Button button)
	{
		if (!button) return;

		// The callback may be null; the ?. then leaves only the prompt's own Hide listener acting
		// on the click.
		button.onClick.AddListener(delegate { onClicked?.Invoke(); });

		Text buttonText = button.GetComponentInChildren<Text>();
		if (buttonText)
		{
			buttonText.text = text;
		}
	}
}

/// <summary>
/// Serves as a prompt to force options on the user.
/// Previous selected is saved, and set after hidden by UIElement_GenericPrompt.
/// </summary>
public class UIGenericPrompt : UIElement
{
	[SerializeField]
	private Text titleText = null;

	[SerializeField]
	private Text descriptionText = null;

	[SerializeField]
	private GameObject promptButton = null;

	[SerializeField]
	private HorizontalLayoutGroup buttonLayout = null;

	private GameObject previousSelected = null;

	private List<GameObject> buttons = new List<GameObject>();

	public void ShowPrompt(string title, string description, params PromptButtonAction[] actions)
	{
		// A second ShowPrompt while one is open is ignored, not queued.
		if (IsShowing())
			return;

		if (!promptButton || !buttonLayout || actions == null)
			return;

		// Delete previous.
		DeletePrevious();

		if (titleText)
		{
			titleText.text = title;
		}
		if (descriptionText)
		{
			descriptionText.text = description;
		}

		// Anchors for horizontal selectables.
		Button previousButton = null;
		Button firstButton = null;

		// Create button prefab and spawn it into the layout.
		foreach (PromptButtonAction action in actions)
		{
			// Create button.
			GameObject buttonInstance = Instantiate(promptButton, buttonLayout.transform, false);
			if (!buttonInstance) continue;

			Button buttonComponent = buttonInstance.GetComponentInChildren<Button>();
			if (!buttonComponent) continue;

			// Hide is registered ahead of the action's listener; Destroy only takes effect at the
			// end of the frame, so the clicked button still exists while the remaining listeners
			// run.
			buttonComponent.onClick.AddListener(Hide);
			action.InitalizeButton(buttonInstance, buttonComponent);
			buttons.Add(buttonInstance);

			if (!firstButton)
			{
				firstButton = buttonComponent;
			}

			// Setup navigation (left/right).
			Navigation buttonComponentNavigation = buttonComponent.navigation;
			// Each button links left to the one before; the first gets null here and is patched
			// after the loop.
			buttonComponentNavigation.selectOnLeft = previousButton;
			buttonComponent.navigation = buttonComponentNavigation;

			if (previousButton)
			{
				Navigation previousButtonNavigation = previousButton.navigation;
				previousButtonNavigation.selectOnRight = buttonComponent;
				previousButton.navigation = previousButtonNavigation;
			}

			previousButton = buttonComponent;
		}

		Show();

		// Close the loop on horizontal selectables.
		if (firstButton && previousButton)
		{
			// Setup navigation (left/right).
			Navigation firstButtonNavigation = firstButton.navigation;
			firstButtonNavigation.selectOnLeft = previousButton;
			firstButton.navigation = firstButtonNavigation;

			Navigation previousButtonNavigation = previousButton.navigation;
			previousButtonNavigation.selectOnRight = firstButton;
			previousButton.navigation = previousButtonNavigation;

			SetFirstSelected(firstButton.gameObject, true);
		}
	}

	public void HidePrompt()
	{
		Hide();
	}

	public override void Show()
	{
		if (IsShowing())
			return;

		// Captured before base.Show so that Hide can return focus to where it was.
		previousSelected = GetSelected();

		base.Show();

		PauseInput();
	}

	public override void Hide()
	{
		if (!IsShowing())
			return;

		SetSelected(previousSelected);

		base.Hide();

		ResumeInput();

		// ShowPrompt also clears any leftover buttons before building new ones.
		DeletePrevious();
	}

	private void DeletePrevious()
	{
		foreach (GameObject button in buttons)
		{
			Destroy(button);
		}
		buttons.Clear();
	}
}
