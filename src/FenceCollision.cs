/*
 * Passes collisions on this collider to the Fence that GetComponentElseParent finds, so its break
 * checks run.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FenceCollision : MonoBehaviour
{
    private void OnCollisionEnter(Collision collision)
    {
        Fence fence = base.gameObject.GetComponentElseParent<Fence>();
        if (fence)
        {
            fence.OnFenceCollisionEnter(collision);
        }
    }
}
