using UnityEngine;

/// <summary>
/// The point on an NPC where it carries the objects it picked up along its path.
/// </summary>
[DisallowMultipleComponent]
public class PlayerNPCNavigation_ObjectHolder : MonoBehaviour
{
    public void HoldItem(NPCNavigationObject_PickupPlaced item)
    {
        if (!item)
        {
            return;
        }

        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
        item.transform.localRotation = Quaternion.identity;
    }
}
