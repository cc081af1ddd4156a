/*
 * Shows a telephone panel for a vehicle display and passes apply, cancel and next/previous vehicle
 * actions on to that display. Showing frees the cursor, blocks gameplay input and hides the
 * minimap, and hiding reverses all three.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGameplayTelephoneCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private Text noVehiclesText;

	[SerializeField]
	private RectTransform selectionTransform;

	[SerializeField]
	private Button cancelButton;

	/// <summary>
	/// Replaced on every Show(display) call, even with null; the action methods then do nothing
	/// through the null-conditional.
	/// </summary>
	private TelephoneBoxVehicleDisplay vehicleDisplay;

	public void Show(TelephoneBoxVehicleDisplay vehicleDisplay)
	{
		this.vehicleDisplay = vehicleDisplay;
		Show();
		// With vehicles, the selection area is shown and SetFirstSelected is called. With none,
		// the no-vehicles message is shown and the cancel button takes focus instead. With a null
		// display, neither element is toggled.
		if (vehicleDisplay)
		{
			if (vehicleDisplay.HasVehicles())
			{
				if (selectionTransform)
				{
					selectionTransform.gameObject.SetActive(value: true);
				}
				if (noVehiclesText)
				{
					noVehiclesText.gameObject.SetActive(value: false);
				}
				SetFirstSelected();
			}
			else
			{
				if (selectionTransform)
				{
					selectionTransform.gameObject.SetActive(value: false);
				}
				if (noVehiclesText)
				{
					noVehiclesText.gameObject.SetActive(value: true);
				}
				if (cancelButton)
				{
					SetSelected(cancelButton.gameObject);
				}
			}
		}
	}

	public override void Show()
	{
		base.Show();
		SetCursorVisible(true);
		SetGameplayInputEnabled(false);
		if (playerController)
		{
			playerController.SetMinimapVisible(false);
		}
	}

	public override void Hide()
	{
		base.Hide();
		SetCursorVisible(false);
		SetGameplayInputEnabled(true);
		if (playerController)
		{
			playerController.SetMinimapVisible(true);
		}
	}

	public void Apply()
	{
		vehicleDisplay?.Apply();
	}

	public void Cancel()
	{
		vehicleDisplay?.Cancel();
	}

	public void NextVehicle()
	{
		vehicleDisplay?.NextVehicle();
	}

	public void PreviousVehicle()
	{
		vehicleDisplay?.PreviousVehicle();
	}
}
