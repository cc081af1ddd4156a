/*
 * Forwards collisions on a child collider to the nearest ConstructionDestructable among its
 * parents, found on first contact and then cached.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionDestructable_CollisionRedirect : MonoBehaviour
{
    private ConstructionDestructable constructionDestructable;

    private void OnCollisionEnter(Collision collision)
    {
        if (!constructionDestructable)
            constructionDestructable = GetComponentInParent<ConstructionDestructable>();

        if (constructionDestructable)
            constructionDestructable.HandleCollisionEnter(collision);
    }
}
