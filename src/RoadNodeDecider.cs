/*
 * A branching node that returns a uniformly random successor from its candidate list and draws
 * cyan lines to each candidate in the editor.
 */
using UnityEngine;

public class RoadNodeDecider : RoadNodeBase
{
    [SerializeField]
    protected RoadNodeBase[] potentialNextNodes;

    protected override void Awake()
    {
        base.Awake();
        // Unassigned or inactive candidates are dropped once, here; later changes to their active
        // state do not alter the list.
        if (potentialNextNodes != null)
        {
            potentialNextNodes = System.Array.FindAll(potentialNextNodes, (RoadNodeBase x) => x && x.gameObject.activeSelf);
        }
    }

    public override RoadNodeBase GetNextNode()
    {
        // Returns null when no candidate survived pruning.
        if (potentialNextNodes == null || potentialNextNodes.Length == 0)
        {
            return null;
        }
        return potentialNextNodes[Random.Range(0, potentialNextNodes.Length)];
    }

    private void OnDrawGizmos()
    {
        if (potentialNextNodes != null)
        {
            Gizmos.color = Color.cyan;
            for (int i = 0; i < potentialNextNodes.Length; i++)
            {
                if (potentialNextNodes[i])
                {
                    Gizmos.DrawLine(base.transform.position, potentialNextNodes[i].transform.position);
                }
            }
        }
    }
}
