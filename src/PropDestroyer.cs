/*
 * Destroys, across the network, any object that enters this trigger and has a DynamicObject on
 * itself or a parent; objects without a network object are left alone.
 */
using UnityEngine;

public class PropDestroyer : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        DynamicObject dynamicObject = UnityExtensions.GetComponentElseParent<DynamicObject>(other.gameObject);

        if (dynamicObject)
        {
            if (dynamicObject.networkObject != null)
            {
                dynamicObject.networkObject.Destroy();
            }
        }
    }
}
