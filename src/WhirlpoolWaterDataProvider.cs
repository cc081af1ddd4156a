/*
 * Makes water circle a centre point. Each flow point gets a horizontal tangent to the circle
 * around the centre, turned by offsetAngle about the vertical axis and scaled by flowSpeed. The
 * centre position is cached in Awake, so moving it later has no effect. Heights come from the
 * inherited anchor query.
 */
using NWH.DWP2.WaterData;
using Unity.Collections;
using UnityEngine;

public class WhirlPoolWaterDataProvider : WobblyWaterDataProvider
{
    [SerializeField] float flowSpeed = 5.0f;
    [SerializeField] Transform center;
    [SerializeField] float offsetAngle = 5.0f;

    Vector3 centerPos;
    Quaternion offsetRotation;

    public override void Awake()
    {
        base.Awake();

        if (!center)
        {
            center = transform;
        }
        centerPos = center.position;
        offsetRotation = Quaternion.AngleAxis(offsetAngle, Vector3.up);
    }

    public override void GetWaterFlows(NWH.DWP2.WaterObjects.WaterObject waterObject, ref NativeArray<Vector3> points, ref NativeArray<Vector3> waterFlows)
    {
        for (int i = 0; i < points.Length; ++i)
        {
            Vector3 point = points[i];
            //make heights all one point.
            point.y = 0.0f;

            //Get to point direction.
            Vector3 _centerDir = (point - centerPos).normalized;

            //Set direction left
            Vector3 _up = Vector3.up;
            // Example: a point due east of the centre, direction (1,0,0), gives a cross product of
            // (0,0,1). Negated, this flows toward -z, a clockwise circle seen from above. A point
            // directly above or below the centre gives zero flow.
            Vector3 _leftVelocity = Vector3.Cross(_centerDir, _up).normalized;

            // A positive offset turns the flow toward the centre. For the east point, 90 degrees
            // would give (-1,0,0).
            Vector3 _flowForce = offsetRotation * -_leftVelocity;

            waterFlows[i] = _flowForce * flowSpeed;
        }
    }

    public override bool SupportsWaterFlowQueries()
    {
        return true;
    }

    public override bool SupportsWaterHeightQueries()
    {
        return true;
    }

    public override bool SupportsWaterNormalQueries()
    {
        return false;
    }
}
