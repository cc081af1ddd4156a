/*
 * Forwards animation events from a child object to the nearest GardenGnomeReal in its parents. The
 * start event also triggers a flourish on a PetSound on this same object, if one is present.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class GardenGnomeReal_AnimationRedirector : MonoBehaviour
{
	public void AnimationEvent_End()
	{
		GardenGnomeReal gardenGnome = GetComponentInParent<GardenGnomeReal>();
		if (gardenGnome)
		{
			gardenGnome.AnimationEvent_End();
		}
	}

	public void AnimationEvent_Start()
	{
		GardenGnomeReal gardenGnome = GetComponentInParent<GardenGnomeReal>();
		if (gardenGnome)
		{
			gardenGnome.AnimationEvent_Start();
		}

		PetSound gardenGnomeSound = GetComponent<PetSound>();
		if(gardenGnomeSound)
		{
			gardenGnomeSound.TriggerFlourish();
		}
	}
}
