/*
 * Chooses between two pet adoption panels for a PetShopDisplay: the adoption panel when the pet is
 * unlocked for this player, otherwise the locked panel.
 */
using UnityEngine;

public class UIPlayerBasedShopPetAdoptionCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private UIPlayerBasedShopPetAdoption petAdoption;
	[SerializeField] private UIPlayerBasedShopPetAdoptionLocked petAdoptionLocked;

	protected override void Awake()
	{
		base.Awake();

		if (petAdoption) { petAdoption.ForceHide(); }
		if (petAdoptionLocked) { petAdoptionLocked.ForceHide(); }
	}

	public void ShowPetAdoption(PetShopDisplay petShopDisplay)
	{
		if (!petShopDisplay)
		{
			return;
		}

		bool hasPet = petShopDisplay.IsPetUnlocked(playerController);
		// Both panels are hidden first so that at most one is visible after the choice below, even
		// when switching from the locked panel to the unlocked one.
		HidePetAdoption(petShopDisplay);

		if (hasPet)
		{
			if (petAdoption)
			{
				petAdoption.Show(petShopDisplay);
			}
		}
		else
		{
			if (petAdoptionLocked)
			{
				petAdoptionLocked.Show(petShopDisplay);
			}
		}
	}

	public void HidePetAdoption(PetShopDisplay petShopDisplay)
	{
		if (petAdoption)
		{
			petAdoption.Hide(petShopDisplay);
		}

		if (petAdoptionLocked)
		{
			petAdoptionLocked.Hide(petShopDisplay);
		}
	}
}
