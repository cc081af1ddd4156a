/*
 * Routes shop open and close requests to six sub-canvases held as serialized references: clothes,
 * vehicles, dye, vehicle customization, pet adoption and props. Each Show/Hide method passes its
 * shop or display object to the matching sub-canvas, and does nothing when that reference is
 * unassigned in the inspector. Awake sets the starting state, leaving only the pet adoption
 * container visible; the other five stay hidden until their Show method is called.
 */
using UnityEngine;

public class UIPlayerBasedGameplayShopCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private UIPlayerBasedShopClothesCanvas clothesShopCanvas;
	[SerializeField] private UIPlayerBasedShopVehiclesCanvas vehiclesShopCanvas;
	[SerializeField] private UIPlayerBasedShopDyeCanvas dyeCanvas;
	[SerializeField] private UIPlayerBasedShopVehicleCustomizeCanvas vehicleCustomizeCanvas;
	[SerializeField] private UIPlayerBasedShopPetAdoptionCanvas petAdoptionCanvas;
	[SerializeField] private UIPlayerBasedShopPropCanvas propShopCanvas;

	protected override void Awake()
	{
		base.Awake();

		// The pet adoption container is made visible rather than hidden because its own Awake
		// hides both of its inner panels, so nothing of it shows until ShowPetAdoption picks the
		// locked or unlocked panel.
		if (petAdoptionCanvas) { petAdoptionCanvas.ForceShow(); }

		if (clothesShopCanvas) { clothesShopCanvas.ForceHide(); }
		if (vehiclesShopCanvas) { vehiclesShopCanvas.ForceHide(); }
		if (dyeCanvas) { dyeCanvas.ForceHide(); }
		if (vehicleCustomizeCanvas) { vehicleCustomizeCanvas.ForceHide(); }
		if (propShopCanvas) { propShopCanvas.ForceHide(); }
	}

	public void ShowClothesCanvas(ClothesShop clothesShop)
	{
		if (clothesShopCanvas)
		{
			clothesShopCanvas.Show(clothesShop);
		}
	}

	public void HideClothesCanvas(ClothesShop clothesShop)
	{
		if (clothesShopCanvas)
		{
			clothesShopCanvas.Hide(clothesShop);
		}
	}

	public void ShowVehiclesCanvas(VehicleShopDisplay vehicleShopDisplay)
	{
		if (vehiclesShopCanvas)
		{
			vehiclesShopCanvas.Show(vehicleShopDisplay);
		}
	}

	public void HideVehiclesCanvas(VehicleShopDisplay vehicleShopDisplay)
	{
		if (vehiclesShopCanvas)
		{
			vehiclesShopCanvas.Hide(vehicleShopDisplay);
		}
	}

	public void ShowVehicleCustomizeCanvas(VehicleCustomizeShopDisplay customizeDisplay)
	{
		if (vehicleCustomizeCanvas)
		{
			vehicleCustomizeCanvas.Show(customizeDisplay);
		}
	}

	public void HideVehicleCustomizeCanvas(VehicleCustomizeShopDisplay customizeDisplay)
	{
		if (vehicleCustomizeCanvas)
		{
			vehicleCustomizeCanvas.Hide(customizeDisplay);
		}
	}

	public void ShowDyeCanvas(DyeShop dyeShop)
	{
		if (dyeCanvas)
		{
			dyeCanvas.Show(dyeShop);
		}
	}

	public void HideDyeCanvas(DyeShop dyeShop)
	{
		if (dyeCanvas)
		{
			dyeCanvas.Hide(dyeShop);
		}
	}

	public void ShowPropShopCanvas(PropShop propShop)
	{
		if (propShopCanvas)
		{
			propShopCanvas.Show(propShop);
		}
	}

	/// <summary>
	/// Unlike the other Hide methods, the prop canvas closes without being passed the shop that is
	/// closing.
	/// </summary>
	public void HidePropShopCanvas()
	{
		if (propShopCanvas)
		{
			propShopCanvas.Hide();
		}
	}

	public void ShowPetAdoptionCanvas(PetShopDisplay shopDisplay)
	{
		if (petAdoptionCanvas)
		{
			// Goes through ShowPetAdoption rather than Show, since the container itself stays
			// visible and only its inner panel changes.
			petAdoptionCanvas.ShowPetAdoption(shopDisplay);
		}
	}

	public void HidePetAdoptionCanvas(PetShopDisplay shopDisplay)
	{
		if (petAdoptionCanvas)
		{
			petAdoptionCanvas.HidePetAdoption(shopDisplay);
		}
	}
}
