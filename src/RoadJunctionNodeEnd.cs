/*
 * Draws an editor marker for a junction end node. A node with onward roads shows a red sphere and
 * yellow lines to the first node of each road that has nodes; one without shows a red cube.
 */
using UnityEngine;

public class RoadJunctionNodeEnd : RoadNodeRoadDecider
{
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;

        if (HasNodes())
        {
            Gizmos.DrawSphere(transform.position, 1);

            for (int i = 0; i < potentialRoads.Length; i++)
            {
                if (potentialRoads[i] && potentialRoads[i].GetRoadNodes() != null &&
                    potentialRoads[i].GetRoadNodes().Length > 0)
                {
                    Gizmos.color = Color.yellow;
                    Gizmos.DrawLine(transform.position, potentialRoads[i].GetRoadNodes()[0].transform.position);
                }
            }
        }
        else
        {
            Gizmos.DrawCube(transform.position, Vector3.one);
        }
    }
}
