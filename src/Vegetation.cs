/*
 * Reports each trigger entry by a collider with a rigidbody to the vegetation manager, with this
 * object's type, position and the body's speed.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Vegetation : MonoBehaviour
{
    [SerializeField]
    VegetationType vegetationType;

    private void OnTriggerEnter(Collider other)
    {
        if(other.attachedRigidbody)
        {
            UnitySingleton<VegetationManager>.Instance?.Interact(vegetationType, transform.position, other.attachedRigidbody.velocity.magnitude);
        }
    }
}
