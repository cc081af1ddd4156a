/*
 * Sea plane movement that switches its WaterObject components off while the vehicle is in
 * optimized mode and back on when it leaves it, so water simulation only runs for unoptimized
 * vehicles.
 */
using NWH.DWP2.WaterObjects;
using UnityEngine;

public class PlayerSeaPlaneMovement : PlayerPlaneMovement
{
    [SerializeField]
    private WaterObject[] waterObjects;

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
        {
            return false;
        }

        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            for (int i = 0; i < waterObjects.Length; i++)
            {
                // Entries are toggled without a null check, so every slot must be assigned.
                waterObjects[i].enabled = !bIsOptimized;
            }
        }
    }
}
