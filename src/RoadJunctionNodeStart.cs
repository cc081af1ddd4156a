/*
 * Draws an editor marker for a junction start node: a green cube, with yellow lines to the first
 * node of each possible road. JunctionRoad opens and closes these nodes' onward roads.
 */
using UnityEngine;

public class RoadJunctionNodeStart : RoadNodeRoadDecider
{
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawCube(transform.position, Vector3.one);

        if (potentialRoads != null)
        {
            for (int i = 0; i < potentialRoads.Length; i++)
            {
                if (potentialRoads[i].GetRoadNodes() != null && potentialRoads[i].GetRoadNodes().Length > 0)
                {
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawLine(transform.position, potentialRoads[i].GetRoadNodes()[0].transform.position);
                }
            }
        }
    }
}
