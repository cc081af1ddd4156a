/*
 * Holds a pathfinding record for one road node, whose fCost is the sum of gCost and hCost.
 */
using UnityEngine;

[System.Serializable]
public class RoadNavigationNode
{
    public int fCost => gCost + hCost;
    public Vector3 pos;

    public int gCost;
    public int hCost;

    public RoadNavigationNode parent;
    public RoadNodeBase roadNode;

    public int[] connectedIndexes;
}
