// Stand-in for NWH Dynamic Water Physics 2's water data providers (the plug-in is not here): the base that answers
// water height, normal and flow queries for a set of points (the base leaves the answers as given), and the flat
// provider whose water surface is its transform's height.
using Unity.Collections;
using UnityEngine;
using NWH.DWP2.WaterObjects;

namespace NWH.DWP2.WaterData
{
    public abstract class WaterDataProvider : MonoBehaviour
    {
        public virtual void Awake()
        {
        }

        public abstract bool SupportsWaterHeightQueries();
        public abstract bool SupportsWaterNormalQueries();
        public abstract bool SupportsWaterFlowQueries();

        public virtual void GetWaterHeights(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<float> waterHeights)
        {
        }

        public virtual void GetWaterFlows(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterFlows)
        {
        }

        public virtual float GetWaterHeightSingle(WaterObject waterObject, Vector3 point)
        {
            NativeArray<Vector3> points = new NativeArray<Vector3>(1, Allocator.Temp);
            NativeArray<float> heights = new NativeArray<float>(1, Allocator.Temp);
            points[0] = point;
            GetWaterHeights(waterObject, ref points, ref heights);
            float height = heights[0];
            points.Dispose();
            heights.Dispose();
            return height;
        }
    }

    public class FlatWaterDataProvider : WaterDataProvider
    {
        public override bool SupportsWaterHeightQueries() => true;
        public override bool SupportsWaterNormalQueries() => true;
        public override bool SupportsWaterFlowQueries() => false;

        public override void GetWaterHeights(WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<float> waterHeights)
        {
            float height = transform.position.y;
            for (int i = 0; i < waterHeights.Length; i++)
            {
                waterHeights[i] = height;
            }
        }
    }
}
