/*
 * Once in Awake, turns off collision between each collider on this object and each listed
 * collider, so 2 own and 3 listed colliders give 6 ignored pairs.
 */
using UnityEngine;

public class IgnorePhysics : MonoBehaviour
{
    [SerializeField] private Collider[] ignoreColliders;

    private void Awake()
    {
        Collider[] colliders = GetComponents<Collider>();

        for(int i = 0; i < colliders.Length; i++)
        {
            for(int e = 0; e < ignoreColliders.Length; e++)
            {
                if(colliders[i] && ignoreColliders[e])
                {
                    Physics.IgnoreCollision(colliders[i], ignoreColliders[e], true);
                }
            }
        }
    }
}
