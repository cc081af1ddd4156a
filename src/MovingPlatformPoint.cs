/*
 * A waypoint transform and how many seconds to wait there.
 */
using System;
using UnityEngine;

[Serializable]
public struct MovingPlatformPoint
{
    public Transform point;
    public float waitForSeconds;
}
