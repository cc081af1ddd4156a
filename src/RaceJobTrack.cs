/*
 * Builds an ordered track from its RaceJobMarkerNode children and reports each node hit together
 * with the node's array index. It also shows or hides nodes per player, using a material for each
 * role: finish, next, second or third. RaceJobMission subscribes to the hit event and cites node
 * indices in the same order.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

public class RaceJobTrack : MonoBehaviour
{
    public Action<int, PlayerCharacter> onPlayerReachedNodeIndex;
    
    [SerializeField] 
    Material finishNodeMaterial;
    [SerializeField]
    Material nextNodeMaterial;
    [SerializeField] 
    Material secondNodeMaterial;
    [SerializeField] 
    Material thirdNodeMaterial;

    /// <summary>
    /// Filled in hierarchy order, so a node's array position is its index on the track.
    /// </summary>
    RaceJobMarkerNode[] nodes;

    void Awake()
    {
        if (nodes == null)
        {
            // GetLastNodeIndex may already have filled the array if it was called first.
            nodes = GetComponentsInChildren<RaceJobMarkerNode>();
        }

        if (nodes != null)
        {
            for(int i=0; i<nodes.Length; ++i)
            {
                RaceJobMarkerNode node = nodes[i];
                
                if (node)
                {
                    int nodeIndex = i; // must be outside lambda
                    // The node's own first argument is ignored, and the array position is reported
                    // instead. Every node is hidden at start.
                    node.onPlayerReachedNode += (n, p) => OnPlayerCharacterHitNode(nodeIndex, p);
                    node.HideAll();
                }
            }
        }
    }

    /// <summary>
    /// 0-based index. -1 is considered "off", or "none"
    /// </summary>
    public void DisplayNode(PlayerController playerController, int nextNodeIndex = -1, int secondNodeIndex = -1, 
         int thirdNodeIndex = -1, int finishNodeIndex = -1)
    {
        if (nodes == null)
            return;
        
        for (int i = 0; i < nodes.Length; i++)
        {
            // Roles are checked in the order finish, next, second, third, so if indices overlap,
            // the first match wins. Any node with no role is hidden.
            if (i == finishNodeIndex)
            {
                nodes[i].Show(finishNodeMaterial, playerController);
            }
            else if (i == nextNodeIndex)
            {
                nodes[i].Show(nextNodeMaterial, playerController);
            }
            else if (i == secondNodeIndex)
            {
                nodes[i].Show(secondNodeMaterial, playerController);
            }
            else if (i == thirdNodeIndex)
            {
                nodes[i].Show(thirdNodeMaterial, playerController);
            }
            else
            {
                nodes[i].Hide(playerController);
            }
        }
    }

    void OnPlayerCharacterHitNode(int nodeIndex, PlayerCharacter character)
    {
        onPlayerReachedNodeIndex?.Invoke(nodeIndex, character);
    }

    public short GetLastNodeIndex()
    {
        if (nodes == null)
        {
            nodes = GetComponentsInChildren<RaceJobMarkerNode>();
        }
        
        // An empty track gives -1.
        return (short)(nodes != null ? nodes.Length - 1 : 0);
    }
    
    public short GetNodeCount()
    {
        return (short)nodes.Length;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.green;

        RaceJobMarkerNode previous = null;
        // Draws only direct children that have a node, linked in sibling order.
        foreach (Transform child in transform)
        {
            if (child.TryGetComponent(out RaceJobMarkerNode node))
            {
                if (previous)
                {
                    Gizmos.DrawLine(previous.transform.position, node.transform.position);
                }

                previous = node;
            }
        }
    }
}
