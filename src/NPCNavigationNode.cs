using UnityEngine;

/// <summary>
/// A node of a path that is authored forwards: each node names its next one, and in Awake tells
/// that node where it came from, so the path can be walked back.
/// </summary>
public class NPCNavigationNode : NPCNavigationNodeBase
{
    [SerializeField] private NPCNavigationNodeBase nextNode;

    private NPCNavigationNodeBase previousNode;

    private void Awake()
    {
        if (nextNode is NPCNavigationNode node)
        {
            node.previousNode = this;
        }
    }

    public override NPCNavigationNodeBase GetNextNode()
    {
        return nextNode;
    }

    public override NPCNavigationNodeBase GetPreviousNode()
    {
        return previousNode;
    }
}
