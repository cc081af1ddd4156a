/*
 * Passable only when a bridge is assigned, that bridge reports closed, and the base flag allows
 * movement.
 */
using UnityEngine;

public class RoadNodeBridge : RoadNode
{
    [SerializeField]
    private Bridge bridge;

    public override bool CanMoveToNode()
    {
        return bridge && bridge.IsBridgeClosed() && base.CanMoveToNode();
    }
}
