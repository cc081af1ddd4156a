/*
 * Browses the vehicles of a VehicleShopDisplay with next and back buttons, and buys the current
 * one or cancels. Show(display) subscribes CheckCurrent to the display's onCurrentItemChanged and
 * Hide(display) unsubscribes it, so both must get the same display or the handler stays attached.
 * CheckCurrent sets the buy button's state and the label text for each current item. While shown,
 * the cursor is free, gameplay input is blocked, the minimap is hidden and money is shown.
 */
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedShopVehiclesCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private Button cancelButton;

	[SerializeField]
	private Button buyButton;

	[SerializeField]
	private Button nextButton;

	[SerializeField]
	private Button backButton;

	[SerializeField]
	private TextMeshProUGUI displayText;

	private VehicleShopDisplay vehicleShopDisplay;

	protected override void Awake()
	{
		base.Awake();
		if (buyButton)
		{
			buyButton.onClick.AddListener(Buy);
		}
		if (cancelButton)
		{
			cancelButton.onClick.AddListener(Cancel);
		}
		if (nextButton)
		{
			nextButton.onClick.AddListener(NextVehicle);
		}
		if (backButton)
		{
			backButton.onClick.AddListener(PreviousVehicle);
		}
	}

	public void Show(VehicleShopDisplay vehicleShopDisplay)
	{
		this.vehicleShopDisplay = vehicleShopDisplay;
		if (vehicleShopDisplay)
		{
			// Subscribing does not call CheckCurrent, so the button and label only update when the
			// display raises the event.
			vehicleShopDisplay.onCurrentItemChanged += CheckCurrent;
		}
		Show();
	}

	public void Hide(VehicleShopDisplay vehicleShopDisplay)
	{
		if (vehicleShopDisplay)
		{
			vehicleShopDisplay.onCurrentItemChanged -= CheckCurrent;
		}
		// Clearing the field makes the button handlers do nothing until the next Show.
		this.vehicleShopDisplay = null;
		Hide();
	}

	private void CheckCurrent(ShopVehicleItem currentItem)
	{
		// A null item keeps the unavailable text and cannot be bought, since canAfford stays
		// false. Owned overrides the price text and always disables buying; otherwise buying needs
		// canAfford. Example: price 300 with 200 money gives 200 - 300 < 0, so the label reads
		// "$300" and buying is off. Price 0 shows "Free" and is buyable unless owned.
		bool hasItem = currentItem != null;
		bool owned = false;
		bool canAfford = false;
		bool canBuy = true;
		string text = "Not Avaliable";
		if (hasItem)
		{
			// Either check can set canAfford with |=, so a free item counts as affordable even
			// without an employment component.
			canAfford |= currentItem.price == 0;
			PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
			if (playerControllerEmployment)
			{
				canAfford |= playerControllerEmployment.GetLocalMoney() - currentItem.price >= 0;
			}
			PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker)
			{
				owned = playerControllerUnlocker.IsVehicleUnlocked(currentItem.vehicle);
			}
			text = ((currentItem.price != 0) ? ("$" + currentItem.price.ToString()) : "Free");
		}
		if (owned)
		{
			text = "Owned";
			canBuy = false;
		}
		if (!canAfford)
		{
			canBuy = false;
		}
		if (buyButton)
		{
			buyButton.interactable = canBuy;
		}
		if (displayText)
		{
			displayText.text = text;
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
		UIPlayerBasedGameplayCanvas uIGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
		if (uIGameplayCanvas)
		{
			UIPlayerBasedGameplayGenericCanvas genericCanvas = uIGameplayCanvas.GetGenericCanvas();
			if (genericCanvas)
			{
				genericCanvas.ShowMoney(this);
			}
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
		UIPlayerBasedGameplayCanvas uIGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
		if (uIGameplayCanvas)
		{
			UIPlayerBasedGameplayGenericCanvas genericCanvas = uIGameplayCanvas.GetGenericCanvas();
			if (genericCanvas)
			{
				genericCanvas.HideMoney(this);
			}
		}
	}

	/// <summary>
	/// Buy, Cancel, NextVehicle and PreviousVehicle are bound in Awake and only act while a display
	/// is stored.
	/// </summary>
	private void Buy()
	{
		if (vehicleShopDisplay)
		{
			vehicleShopDisplay.Buy();
		}
	}

	private void Cancel()
	{
		if (vehicleShopDisplay)
		{
			vehicleShopDisplay.Cancel();
		}
	}

	private void NextVehicle()
	{
		if (vehicleShopDisplay)
		{
			vehicleShopDisplay.NextVehicle();
		}
	}

	private void PreviousVehicle()
	{
		if (vehicleShopDisplay)
		{
			vehicleShopDisplay.PreviousVehicle();
		}
	}
}
