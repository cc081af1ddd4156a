/*
 * Lists a prop shop's catalogue as a grid of item buttons, shows the selected item's picture,
 * title and price, and buys it through the shop. Show(PropShop) stores the shop, rebuilds the
 * buttons from its catalogue, then shows the canvas and re-enables the purchase button. Item
 * buttons call SetSelectedPropItem, and BuySelected checks that item against the player's money
 * before calling the shop's Purchase. The buttons form three columns with explicit controller
 * navigation: the purchase button sits to the left of the grid and the back button to the right.
 */
using System;
using System.Collections.Generic;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedShopPropCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private UIPropShopItemButton propButtonPrefab;

	[SerializeField]
	private RectTransform content;

	[SerializeField]
	private Image storeImage;

	[SerializeField]
	private Image selectedPropImage;

	[SerializeField]
	private TextMeshProUGUI selectedPropText;

	[SerializeField]
	private TextMeshProUGUI selectedPropPriceText;

	[SerializeField]
	private Button purchaseButton;

	[SerializeField]
	private Button backButton;

	[SerializeField]
	private Scrollbar scrollbar;

	/// <summary>
	/// Holds the item buttons made by CreateCatalog; DestroyAllButtons destroys and clears them
	/// before each rebuild, so buttons from an earlier catalogue do not stay.
	/// </summary>
	private List<UIPropShopItemButton> buttons = new List<UIPropShopItemButton>();

	private PropShop propShop;

	private ShopPropItem selectedPropItem;

	public void Show(PropShop propShop)
	{
		this.propShop = propShop;
		CreateCatalog(propShop.GetPropCatalog());
		Show();
		if (purchaseButton)
		{
			// Re-enabled on every opening because a successful purchase disables it.
			purchaseButton.interactable = true;
		}
	}

	public override void Show()
	{
		base.Show();
		SetCursorVisible(true);
		SetGameplayInputEnabled(false);
		if (scrollbar)
		{
			// Interactable only when the active controller is not a joystick;
			// OnLastActiveControllerChanged keeps this in step when the player switches devices.
			// The scroll position is reset to 0 on each show.
			scrollbar.interactable = GetActiveControllerType() != ControllerType.Joystick;
			scrollbar.value = 0f;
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

	public void ExitShop()
	{
		if (propShop)
		{
			propShop.ExitShop(playerController);
		}
	}

	protected override void OnLastActiveControllerChanged(ControllerType controllerType, Controller controller)
	{
		base.OnLastActiveControllerChanged(controllerType, controller);
		if (scrollbar)
		{
			scrollbar.interactable = controllerType != ControllerType.Joystick;
		}
	}

	public void BuySelected()
	{
		bool canAfford = false;
		if (selectedPropItem)
		{
			PlayerControllerEmployment playerControllerEmployment = playerController.GetPlayerControllerEmployment();
			// Example: money 50 and cost 60 give 50 - 60 = -10 and a non-zero cost, so the prompt
			// is shown. A cost of 0 passes at any balance, but only when the employment component
			// exists. With no selected item the same prompt appears.
			if (playerControllerEmployment && (playerControllerEmployment.GetLocalMoney() - selectedPropItem.cost >= 0 || selectedPropItem.cost == 0))
			{
				canAfford = true;
			}
		}
		if (canAfford)
		{
			if (propShop)
			{
				propShop.Purchase(playerController, selectedPropItem);
			}
			if (purchaseButton)
			{
				// After a purchase, buying stays blocked until the canvas is shown again;
				// selecting another item does not re-enable it.
				purchaseButton.interactable = false;
			}
		}
		else
		{
			playerBasedUI.GetUIPromptCanvas().ShowPrompt("Not enough money", "You do not have enough money to purchase this", new PromptButtonAction[1]
			{
				new PromptButtonAction("Ok", null)
			});
		}
	}

	private void CreateCatalog(ShopPropCatalog catalog)
	{
		// Old buttons go first, so a null catalogue leaves an empty grid and returns before any
		// navigation is rebuilt.
		DestroyAllButtons();
		if (!catalog)
		{
			return;
		}
		if (storeImage)
		{
			storeImage.sprite = catalog.GetCatalogSprite();
		}
		ShopPropItem[] propItems = catalog.GetPropItems();
		if (propItems != null)
		{
			for (int i = 0; i < propItems.Length; i++)
			{
				UIPropShopItemButton uIPropShopItemButton = UnityEngine.Object.Instantiate(propButtonPrefab, content, worldPositionStays: false);
				if (uIPropShopItemButton)
				{
					uIPropShopItemButton.Set(this, propItems[i]);
					buttons.Add(uIPropShopItemButton);
				}
			}
			for (int j = 0; j < buttons.Count; j++)
			{
				// Index j sits in column j % 3; missing neighbours fall back to the back button,
				// or to purchase on the left. Example with 5 buttons: index 4 is column 1, so left
				// is 3, up is 1, and right (5) and down (7) are out of range and become the back
				// button. Index 0 goes left to purchase and up to back.
				int column = j % 3;
				Selectable up = null;
				Selectable down = null;
				Selectable left = null;
				Selectable right = null;
				switch (column)
				{
				case 0:
					left = purchaseButton;
					right = GetButtonAt(j + 1);
					if (!right)
					{
						right = backButton;
					}
					up = GetButtonAt(j - 3);
					if (!up)
					{
						up = backButton;
					}
					down = GetButtonAt(j + 3);
					if (!down)
					{
						down = backButton;
					}
					break;
				case 1:
					left = GetButtonAt(j - 1);
					if (!left)
					{
						left = purchaseButton;
					}
					right = GetButtonAt(j + 1);
					if (!right)
					{
						right = backButton;
					}
					up = GetButtonAt(j - 3);
					if (!up)
					{
						up = backButton;
					}
					down = GetButtonAt(j + 3);
					if (!down)
					{
						down = backButton;
					}
					break;
				case 2:
					left = GetButtonAt(j - 1);
					if (!left)
					{
						left = purchaseButton;
					}
					right = backButton;
					up = GetButtonAt(j - 3);
					if (!up)
					{
						up = backButton;
					}
					down = GetButtonAt(j + 3);
					if (!down)
					{
						down = backButton;
					}
					break;
				}
				// Navigation is set to Explicit so only these links are followed and Unity's
				// automatic neighbour search is not used.
				UIPropShopItemButton itemButton = buttons[j];
				if (itemButton)
				{
					Button button = itemButton.GetButton();
					if (button)
					{
						Navigation navigation = button.navigation;
						navigation.mode = Navigation.Mode.Explicit;
						navigation.selectOnUp = up;
						navigation.selectOnDown = down;
						navigation.selectOnLeft = left;
						navigation.selectOnRight = right;
						button.navigation = navigation;
					}
				}
			}
			if (propItems.Length != 0)
			{
				SetSelectedPropItem(propItems[0]);
			}
		}
		if (backButton)
		{
			Navigation backNavigation = backButton.navigation;
			backNavigation.mode = Navigation.Mode.Explicit;
			// With three or more buttons, left leads to index 2, the end of the first row. With 0,
			// 1 or 2 buttons the index (0, 1 or 2) is out of range, GetButtonAt returns null, and
			// purchase is used.
			backNavigation.selectOnLeft = GetButtonAt((buttons.Count < 2) ? buttons.Count : 2);
			if (!backNavigation.selectOnLeft)
			{
				backNavigation.selectOnLeft = purchaseButton;
			}
			// Up and down copy left, so any vertical input from the back button also leads to that
			// same target.
			backNavigation.selectOnUp = backNavigation.selectOnLeft;
			backNavigation.selectOnDown = backNavigation.selectOnLeft;
			backNavigation.selectOnRight = purchaseButton;
			backButton.navigation = backNavigation;
		}
		if (purchaseButton)
		{
			Navigation purchaseNavigation = purchaseButton.navigation;
			purchaseNavigation.mode = Navigation.Mode.Explicit;
			// Right goes to the first item, or to back when the grid is empty; up and down copy it
			// and left wraps to the back button.
			purchaseNavigation.selectOnRight = GetButtonAt(0);
			if (!purchaseNavigation.selectOnRight)
			{
				purchaseNavigation.selectOnRight = backButton;
			}
			purchaseNavigation.selectOnUp = purchaseNavigation.selectOnRight;
			purchaseNavigation.selectOnDown = purchaseNavigation.selectOnRight;
			purchaseNavigation.selectOnLeft = backButton;
			purchaseButton.navigation = purchaseNavigation;
		}
	}

	public void SetSelectedPropItem(ShopPropItem selectedPropItem)
	{
		// Stored even when null, which clears what BuySelected will buy but leaves the previous
		// picture and texts on screen.
		this.selectedPropItem = selectedPropItem;
		if (!selectedPropItem)
		{
			return;
		}
		if (selectedPropImage)
		{
			selectedPropImage.sprite = selectedPropItem.iconSprite;
		}
		if (selectedPropText)
		{
			selectedPropText.text = selectedPropItem.propTitle;
		}
		if (selectedPropPriceText)
		{
			// A cost of 25 shows as "$25".
			selectedPropPriceText.text = "$" + selectedPropItem.cost.ToString();
		}
	}

	private void DestroyAllButtons()
	{
		for (int i = buttons.Count - 1; i >= 0; i--)
		{
			UnityEngine.Object.Destroy(buttons[i].gameObject);
		}
		buttons.Clear();
	}

	private Button GetButtonAt(int index)
	{
		// Negative or past-the-end indices give null, which the navigation code treats as no
		// neighbour and replaces with purchase or back.
		if (index < 0 || index >= buttons.Count)
		{
			return null;
		}
		return buttons[index].GetButton();
	}
}
