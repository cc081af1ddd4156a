/*
 * On-screen keyboard: each key button appends its current label text to an internal string shown
 * in displayText, and space, backspace, shift and enter buttons are wired in Awake. ShowKeyboard
 * stores a completion callback and a length limit, then Show resets the case and the text and
 * pauses input, after which any default text is appended. Enter passes the text to the callback
 * once and hides, which resumes input.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using Rewired;

/// <summary>
/// An in-screen UI keyboard prompt.
/// </summary>
public class UIKeyboardPrompt : UICanvas
{
	// Text displays.
	[SerializeField]
	private Button[] keyboardButtons = null;
	[SerializeField]
	private Button enterButton = null;
	[SerializeField]
	private Button spaceButton = null;
	[SerializeField]
	private Button shiftButton = null;
	[SerializeField]
	private Button backSpaceButton = null;
	[SerializeField]
	private Text displayText = null;

	private string text = null;

	private bool bUppercase = false;

	private OnKeyboardCompleted onKeyboardCompleted = null;

	private int characterLimit = 0;

	protected override void Awake()
	{
		base.Awake();

		if (keyboardButtons != null)
		{
			foreach (Button button in keyboardButtons)
			{
				if (button)
				{
					Text buttonText = button.GetComponentInChildren<Text>();
					// The label is read at click time, not when wired, so after SetUppercase
					// rewrites the labels the same key types the other case.
					button.onClick.AddListener(delegate
					{
						if (buttonText)
						{
							Append(buttonText.text);
						}
					});
				}
			}
		}

		if (enterButton != null)
		{
			enterButton.onClick.AddListener(OnEnterButtonClicked);
		}
		if (spaceButton != null)
		{
			spaceButton.onClick.AddListener(OnSpaceButtonClicked);
		}
		if (shiftButton != null)
		{
			shiftButton.onClick.AddListener(OnShiftButtonClicked);
		}
		if (backSpaceButton != null)
		{
			backSpaceButton.onClick.AddListener(OnBackSpaceButtonClicked);
		}
	}

	/// <summary>
	/// A call while already showing is ignored and keeps the earlier callback and limit; the
	/// default limit of int.MaxValue leaves length effectively unbounded.
	/// </summary>
	public void ShowKeyboard(OnKeyboardCompleted onKeyboardCompleted, int characterLimit=int.MaxValue, string defaultText= null)
	{
		if (IsShowing())
			return;

		this.characterLimit = characterLimit;
		this.onKeyboardCompleted = onKeyboardCompleted;

		Show();

		if (defaultText != null)
		{
			Append(defaultText);
		}
	}

	public void HideKeyboard()
	{
		Hide();
	}

	public override void Show()
	{
		base.Show();

		// Show always starts in lowercase with empty text, so defaultText must be appended after
		// it.
		SetUppercase(false);
		ClearText();
		UpdateTextDisplay();

		PauseInput();
	}

	public override void Hide()
	{
		base.Hide();

		ResumeInput();
	}

	private void OnBackSpaceButtonClicked()
	{
		Backspace(true);
	}

	private void OnShiftButtonClicked()
	{
		SetUppercase(!bUppercase);
	}

	private void OnSpaceButtonClicked()
	{
		Append(" ");
	}

	private void OnEnterButtonClicked()
	{
		ConfirmKeyboardInput();
	}

	public void ConfirmKeyboardInput()
	{
		if (onKeyboardCompleted != null)
		{
			onKeyboardCompleted(GetText());
			// Cleared after the call so that a later confirm does not deliver the text again; Hide
			// runs either way.
			onKeyboardCompleted = null;
		}

		Hide();
	}

	public delegate void OnKeyboardCompleted(string text);

	private void UpdateTextDisplay()
	{
		// Fix: Append called from awake before text gets instantiated.
		if (text == null)
		{
			text = "";
		}

		if (displayText)
		{
			displayText.text = text;
		}
	}

	private void Append(string text, bool bUpdateDisplay=true)
	{
		if (this.text == null)
		{
			ClearText();
		}

		// Only the length before appending is checked: with limit 5, "abcd" plus "xy" becomes
		// "abcdxy", while a limit of 0 blocks all input.
		if (this.text.Length < characterLimit)
		{
			this.text += text;

			if (bUpdateDisplay)
			{
				UpdateTextDisplay();
			}
		}
	}

	private void Backspace(bool bUpdateDisplay =true)
	{
		// Fix: Backspace called from awake before text gets instantiated.
		if (text == null) return;

		// Prevent exception if string is empty.
		if (text.Length > 0)
		{
			// Removes the last character; empty text stays unchanged.
			text = text.Substring(0, text.Length - 1);
		}

		if (bUpdateDisplay)
		{
			UpdateTextDisplay();
		}
	}

	private void ClearText()
	{
		text = "";
	}

	public void SetUppercase(bool bUppercase)
	{
		this.bUppercase = bUppercase;

		if (keyboardButtons != null)
		{
			foreach (Button button in keyboardButtons)
			{
				if (button)
				{
					Text buttonText = button.GetComponentInChildren<Text>();
					if (buttonText)
					{
						if (bUppercase)
						{
							// Shift rewrites the key labels themselves, which is what changes the
							// case of the typed text.
							buttonText.text = buttonText.text.ToUpper();
						}
						else
						{
							buttonText.text = buttonText.text.ToLower();
						}
					}
				}
			}
		}
	}

	public string GetText()
	{
		return text;
	}
}
