/*
 * Icon button for one prop item. Set binds the owning canvas and the item and shows the item's
 * sprite; a click reports the item back to the canvas as the selection.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIPropShopItemButton : UIElement
{
	[SerializeField] private Image itemImage;

	private Button button;
	private ShopPropItem propItem;

	private UIPlayerBasedShopPropCanvas propCanvas;

	protected override void Awake()
	{
		base.Awake();
		button = GetComponent<Button>();

		if (button)
		{
			button.onClick.AddListener(OnButtonClicked);
		}
	}

	private void OnButtonClicked()
	{
		// Clicks that arrive before Set has been called are ignored.
		if (propCanvas != null && propItem != null)
		{
			propCanvas.SetSelectedPropItem(propItem);
		}
	}

	public void Set(UIPlayerBasedShopPropCanvas propCanvas, ShopPropItem propItem)
	{
		this.propCanvas = propCanvas;
		this.propItem = propItem;

		if (itemImage)
		{
			itemImage.sprite = propItem.iconSprite;
		}
	}

	public Button GetButton()
	{
		if (!button)
		{
			// Also fetched here, so callers still get the Button if this runs before Awake.
			button = GetComponent<Button>();
		}
		return button;
	}
}
