/*
 * A branching node that picks a random candidate road and returns that road's first node. It can
 * also enable or disable all candidate roads together. The candidate list is pruned once in Awake
 * to assigned, active roads.
 */
using UnityEngine;

public class RoadNodeRoadDecider : RoadNodeBase
{
    [SerializeField]
    protected Road[] potentialRoads;

    protected override void Awake()
    {
        base.Awake();
        if (potentialRoads != null)
        {
            potentialRoads = System.Array.FindAll(potentialRoads, (Road x) => x && x.gameObject.activeSelf);
        }
    }

    public override RoadNodeBase GetNextNode()
    {
        if (potentialRoads == null || potentialRoads.Length == 0)
        {
            return null;
        }
        Road road = potentialRoads[Random.Range(0, potentialRoads.Length)];
        // If the chosen road has no nodes, this returns null; no other road is tried.
        if (!road || road.GetRoadNodes() == null || road.GetRoadNodes().Length == 0)
        {
            return null;
        }
        return road.GetRoadNodes()[0];
    }

    /// <summary>
    /// Covers only the roads that survived pruning in Awake.
    /// </summary>
    public void DisableNextNodes()
    {
        Road[] roads = potentialRoads;
        for (int i = 0; i < roads.Length; i++)
        {
            roads[i].DisableRoad();
        }
    }

    public void EnableNextNodes()
    {
        Road[] roads = potentialRoads;
        for (int i = 0; i < roads.Length; i++)
        {
            roads[i].EnableRoad();
        }
    }

    /// <summary>
    /// Reports whether any candidate road remains, not whether those roads have nodes.
    /// </summary>
    public bool HasNodes()
    {
        return potentialRoads != null && potentialRoads.Length != 0;
    }

    private void OnDrawGizmos()
    {
        if (potentialRoads != null)
        {
            Gizmos.color = Color.cyan;
            for (int i = 0; i < potentialRoads.Length; i++)
            {
                // Draws a line to each road's first node only.
                if (potentialRoads[i].GetRoadNodes() != null && potentialRoads[i].GetRoadNodes().Length != 0 && potentialRoads[i].GetRoadNodes()[0])
                {
                    Gizmos.DrawLine(base.transform.position, potentialRoads[i].GetRoadNodes()[0].transform.position);
                }
            }
        }
    }
}
