/*
 * Turns off physics contact between every pair of active colliders under this object, its own
 * included, once during Awake, so maze pieces pass through one another.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleMaze : MonoBehaviour
{
    private void Awake()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();

        for (int i = 0; i < colliders.Length; ++i)
        {
            for (int j = 0; j < colliders.Length; ++j)
            {
                Physics.IgnoreCollision(colliders[i], colliders[j]);
            }
        }
    }
}
