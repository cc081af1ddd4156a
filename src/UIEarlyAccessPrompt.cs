/*
 * Shows an early-access notice in place of another UIElement: ShowEarlyAccess hides the given
 * element, and Hide, called directly or by the OK button, shows that element again and restores
 * its first selection, unless HideEarlyAccess(false) has dropped it.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Serves as a prompt to tell the user they are on early access.
/// Can be shown and hidden.
/// </summary>
public class UIEarlyAccessPrompt : UIElement
{
	[SerializeField]
	private Button okButton = null;

	private UIElement previousShowing = null;

	protected override void Awake()
	{
		base.Awake();
		if (okButton)
		{
			okButton.onClick.AddListener(OnOkButtonClicked);
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		previousShowing = null;
	}

	public void ShowEarlyAccess(UIElement previousShowing)
	{
		this.previousShowing = previousShowing;
		Show();
	}

	public void HideEarlyAccess(bool bShowPrevious=true)
	{
		if (!bShowPrevious)
		{
			previousShowing = null;
		}
		Hide();
	}

	public override void Show()
	{
		if (previousShowing)
		{
			previousShowing.Hide();
		}
		base.Show();
	}

	public override void Hide()
	{
		if (!IsShowing())
			return;

		if (previousShowing)
		{
			previousShowing.Show();
			previousShowing.SetFirstSelected();
			previousShowing = null;
		}
		base.Hide();
	}

	private void Update()
	{
		// Each frame the selection is forced back to the prompt's first selected element, so
		// navigation cannot leave the prompt while it is active.
		if (GetFirstSelected() != GetSelected())
		{
			SetFirstSelected();
		}
	}

	private void OnOkButtonClicked()
	{
		Hide();
	}
}
