using HawkNetworking;
using UnityEngine;

/// <summary>
/// A networked object placed for an NPC to pick up at an NPCNavigationNode_PickupObject. Once picked
/// up it belongs to the NPC: the hands holding it let go and players can no longer grab it.
/// </summary>
[DisallowMultipleComponent]
public class NPCNavigationObject_PickupPlaced : HawkNetworkSubBehaviour
{
    public void OnPickedup()
    {
        DynamicObject dynamicObject = GetComponent<DynamicObject>();
        if (dynamicObject)
        {
            dynamicObject.SetIsGrabable(false);

            // A copy, because letting go removes the hand from the grabbers list.
            RagdollHandJoint[] grabbers = dynamicObject.GetGrabbers().ToArray();
            for (int i = 0; i < grabbers.Length; i++)
            {
                if (grabbers[i])
                {
                    grabbers[i].ForceUngrab();
                }
            }
        }
    }
}
