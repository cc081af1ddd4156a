/*
 * Wraps the dye clothes panel. Opening stores the DyeShop, shows this canvas along with the money
 * display, then shows the panel for that shop. Closing hides this canvas, the money display and
 * the panel.
 */
using UnityEngine;

public class UIPlayerBasedShopDyeCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private UIPlayerBasedShopDyeClothes dyeClothes;

	private DyeShop dyeShop;

	protected override void Awake()
	{
		base.Awake();

		if (dyeClothes)
		{
			// The panel receives a reference back to this canvas before it is hidden, so it starts
			// hidden until ShowDyeClothes runs.
			dyeClothes.Initialize(this);
			dyeClothes.ForceHide();
		}
	}

	public void Show(DyeShop dyeShop)
	{
		Show();

		// It is safe to store this after Show() because the Show override never reads dyeShop;
		// ShowDyeClothes on the next line needs it set.
		this.dyeShop = dyeShop;

		ShowDyeClothes();
	}

	public void Hide(DyeShop dyeShop)
	{
		Hide();

		if (dyeClothes)
		{
			dyeClothes.Hide();
		}
	}

	public override void Show()
	{
		base.Show();

		UIPlayerBasedGameplayCanvas gameplayUI = playerBasedUI.GetUIGameplayCanvas();
		if (gameplayUI)
		{
			UIPlayerBasedGameplayGenericCanvas genericMenu = gameplayUI.GetGenericCanvas();
			if (genericMenu)
			{
				genericMenu.ShowMoney(this);
			}
		}
	}

	public override void Hide()
	{
		base.Hide();

		UIPlayerBasedGameplayCanvas gameplayUI = playerBasedUI.GetUIGameplayCanvas();
		if (gameplayUI)
		{
			UIPlayerBasedGameplayGenericCanvas genericMenu = gameplayUI.GetGenericCanvas();
			if (genericMenu)
			{
				genericMenu.HideMoney(this);
			}
		}
	}

	public void ShowDyeClothes()
	{
		// cannot show if the dye shop is null
		if (!dyeShop)
		{
			return;
		}

		if (dyeClothes)
		{
			dyeClothes.Show(dyeShop);
		}
	}
}
