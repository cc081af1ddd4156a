// Stand-in for NWH Dynamic Water Physics 2's WaterObject (the plug-in is not here): a floating object's settings,
// with no buoyancy simulated. The plug-in finds the water provider an object floats in through trigger contacts,
// which are not simulated here: waterDataProvider holds it when someone sets it; with none there is no water, and the
// water height anywhere is float.MinValue.
using UnityEngine;
using NWH.DWP2.WaterData;

namespace NWH.DWP2.WaterObjects
{
    public class WaterObject : MonoBehaviour
    {
        public float fluidDensity = 1030f;
        public WaterDataProvider waterDataProvider;

        public float GetWaterHeightSingle(Vector3 point)
        {
            if (waterDataProvider && waterDataProvider.SupportsWaterHeightQueries())
            {
                return waterDataProvider.GetWaterHeightSingle(this, point);
            }
            return float.MinValue;
        }
    }
}
