/*
 * Holds the per-player gameplay sub-canvases and passes show, hide and toggle requests on to them,
 * so callers reach each panel through one object. Awake sets the starting state: the generic,
 * house, shop and game canvases are forced visible, and the wardrobe and telephone canvases are
 * forced hidden. The wardrobe and telephone panels get the object they display when shown. The
 * getters hand the sub-canvases to other canvases, such as the shop canvases, which use the
 * generic canvas to show money.
 */
using Rewired;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedGameplayCanvas : UIPlayerBasedCanvas
{
	[SerializeField]
	private UIPlayerBasedGameplayGenericCanvas genericCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayPlayerCharacterCamManager characterCamManager;

	[SerializeField]
	private UIPlayerBasedGameplayWardrobeCanvas wardrobeCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayShopCanvas shopCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayTelephoneCanvas telephoneCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayHouseCanvas houseCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayWorldIconCanvas worldIconCanvas;

	[SerializeField]
	private UIPlayerBasedGameplayGameCanvas gameCanvas;

	protected override void Awake()
	{
		base.Awake();
		genericCanvas?.ForceShow();
		houseCanvas?.ForceShow();
		shopCanvas?.ForceShow();
		gameCanvas?.ForceShow();
		wardrobeCanvas?.ForceHide();
		telephoneCanvas?.ForceHide();
	}

	public void ShowPlayerCharacterCam()
	{
		characterCamManager?.Show();
	}

	public void HidePlayerCharacterCam()
	{
		characterCamManager?.Hide();
	}

	public void TogglePlayerCharacterCam()
	{
		characterCamManager?.Toggle();
	}

	public void ShowWardrobe(Wardrobe wardrobe)
	{
		wardrobeCanvas?.Show(wardrobe);
	}

	public void HideWardrobe()
	{
		wardrobeCanvas?.Hide();
	}

	public void ShowTelephone(TelephoneBoxVehicleDisplay vehicleDisplay)
	{
		telephoneCanvas?.Show(vehicleDisplay);
	}

	public void HideTelephone()
	{
		telephoneCanvas?.Hide();
	}

	public void AddWorldIcon(WorldIcon worldIcon)
	{
		// Unity's bool conversion is false for an unassigned or destroyed canvas, so the icon call
		// is then skipped.
		if (worldIconCanvas)
		{
			worldIconCanvas.AddWorldIcon(worldIcon);
		}
	}

	public void RemoveWorldIcon(WorldIcon worldIcon)
	{
		if (worldIconCanvas)
		{
			worldIconCanvas.RemoveWorldIcon(worldIcon);
		}
	}

	public UIPlayerBasedGameplayGenericCanvas GetGenericCanvas()
	{
		return genericCanvas;
	}

	public UIPlayerBasedGameplayShopCanvas GetShopCanvas()
	{
		return shopCanvas;
	}

	public UIPlayerBasedGameplayHouseCanvas GetHouseCanvas()
	{
		return houseCanvas;
	}

	public UIPlayerBasedGameplayGameCanvas GetGameCanvas()
	{
		return gameCanvas;
	}
}
