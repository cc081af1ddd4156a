/*
 * An internal position and rotation pair, one full pose.
 */
using UnityEngine;

internal struct NPCNavigationNode_PickupObjectReset
{
    public Vector3 position;
    public Quaternion rotation;
}
