/*
 * Exposes two inspector values: whether this is actual water, and its burning damage amount.
 */
using UnityEngine;

public class WaterDamage : MonoBehaviour, IWaterDamage
{
    [SerializeField]
    bool bIsActualWater = false;

    [SerializeField]
    float burningDamage = 1f;

    public float GetBurningDamage()
    {
        return burningDamage;
    }

    public bool IsActualWater()
    {
        return bIsActualWater;
    }
}
