/*
 * A BaseParticle that exposes a serialized burning damage value and an actual-water flag through
 * IWaterDamage.
 */
using UnityEngine;

public class WaterParticle : BaseParticle, IWaterDamage
{
	[SerializeField]
	private float burningDamage = 1.0f;

	[SerializeField]
	private bool bIsActualWater;

	public float GetBurningDamage()
	{
		return burningDamage;
	}
	public bool IsActualWater()
	{
		return bIsActualWater;
	}
}
