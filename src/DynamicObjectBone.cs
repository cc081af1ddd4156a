/*
 * Forwards collisions on this body to the nearest DynamicObject on it or its parents, found once
 * in Awake. If none is found, collisions are ignored.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class DynamicObjectBone : MonoBehaviour
{
    private DynamicObject dynamicObject;

    private void Awake()
    {
        dynamicObject = GetComponentInParent<DynamicObject>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (dynamicObject)
        {
            dynamicObject.OnExternalCollisionEnter(collision);
        }
    }
}
