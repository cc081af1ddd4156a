/*
 * Flat water whose height follows an anchor transform. Every height query returns the anchor's
 * current world y, which is read on each call so a moving anchor moves the surface. The anchor
 * defaults to this transform, and flow and normal queries are reported unsupported.
 */
using NWH.DWP2.WaterData;
using Unity.Collections;
using UnityEngine;
using NWH.DWP2.WaterObjects;

public class WobblyWaterDataProvider : WaterDataProvider
{
    [SerializeField] Transform waterAnchor;

    public override void Awake()
    {
        base.Awake();
        
        if (!waterAnchor)
        {
            waterAnchor = transform;
        }
    }

    public override bool SupportsWaterFlowQueries()
    {
        return false;
    }

    public override bool SupportsWaterHeightQueries()
    {
        return true;
    }

    public override bool SupportsWaterNormalQueries()
    {
        return false;
    }

    public override void GetWaterHeights(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<float> waterHeights)
    {
        // The query points are not read; only the number of output slots matters.
        float heigth = waterAnchor.position.y;
        for(int i = 0; i < waterHeights.Length; ++i)
        {
            waterHeights[i] = heigth;
        }
    }
}
