using UnityEngine;

/// <summary>
/// A point on an NPC's walking path. PlayerNPCNavigation walks from node to node, forwards through
/// the next nodes and backwards through the previous ones.
/// </summary>
public abstract class NPCNavigationNodeBase : MonoBehaviour
{
    public abstract NPCNavigationNodeBase GetNextNode();

    public abstract NPCNavigationNodeBase GetPreviousNode();

    /// <summary>
    /// Server only: the NPC has arrived here.
    /// </summary>
    public virtual void OnReachedNode(PlayerNPCNavigation navigation)
    {
    }

    /// <summary>
    /// False keeps the NPC here: its navigation turns itself off until something enables it again.
    /// </summary>
    public virtual bool IsAllowedNextNode(PlayerNPCNavigation navigation)
    {
        return true;
    }
}
