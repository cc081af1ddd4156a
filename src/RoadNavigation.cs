/*
 * Defines a callback that receives a caller and a list of points, a request package holding start
 * and end points, a traffic manager, that callback and a path list, and a finished package
 * returning the list.
 */
using System.Collections.Generic;
using UnityEngine;

public delegate void RoadNavigationCalculate(object caller, List<Vector3> path);

public struct RoadNavigationThreadPackage
{
    public object caller;
    public TrafficManager trafficManager;
    public Vector3 from;
    public Vector3 to;
    public RoadNavigationCalculate callback;

    public List<Vector3> pathCache;
}

public struct RoadNavigationThreadPackageFin
{
    public object caller;
    public RoadNavigationCalculate callback;
    public List<Vector3> pathCache;
}
