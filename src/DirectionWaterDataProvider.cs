/*
 * Gives this water one constant current: every flow point receives the same vector, the configured
 * local direction in world space times force. Heights come from the inherited anchor-height query.
 */
using NWH.DWP2.WaterData;
using Unity.Collections;
using UnityEngine;
using NWH.DWP2.WaterObjects;

public class DirectionWaterDataProvider : WobblyWaterDataProvider
{
    [SerializeField] float force = 10.0f;
    [SerializeField] Vector3 localDirection = Vector3.forward;
    Vector3 direction;

    public override void Awake()
    {
        base.Awake();
        // The Vector3 converts to a Vector4 with w zero, so translation is ignored but rotation
        // and scale apply. It is computed only once, so rotating the object later leaves the
        // current unchanged.
        direction = transform.localToWorldMatrix * localDirection;
    }

    public override bool SupportsWaterFlowQueries()
    {
        return true;
    }

    public override void GetWaterFlows(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterFlows)
    {
        base.GetWaterFlows(waterObject, ref points, ref waterFlows);

        Vector3 force = direction * this.force;
        for (int i = 0; i < waterFlows.Length; ++i)
        {
            waterFlows[i] = force;
        }
    }
}
