/*
 * In Start, turns off collision between every pair of colliders in this hierarchy, both orders and
 * self pairs included, so 3 colliders make 9 calls.
 */
using UnityEngine;

/// <summary>
/// Ignores all child physics objects
/// </summary>
[DisallowMultipleComponent]
public class IgnorePhysicsChildren : MonoBehaviour
{
    private void Start()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();

        for (int i = 0; i < colliders.Length; i++)
        {
            for (int e = 0; e < colliders.Length; e++)
            {
                Physics.IgnoreCollision(colliders[i], colliders[e], true);
            }
        }
    }
}
