/*
 * Lists the distinct IceCreamScoop components within a sphere around detectorAnchor, and draws
 * that sphere as a gizmo while selected.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class IceCreamBucket : MonoBehaviour
{
    [SerializeField]
    private float detectorRadius = 1f;

    [SerializeField]
    private Transform detectorAnchor;

    public List<IceCreamScoop> GetIceCreamScoops()
    {
        List<IceCreamScoop> iceCreamScoops = new List<IceCreamScoop>();

        // Only non-trigger colliders on the DynamicObject layer count; detectorAnchor must be
        // assigned, since it is read here without a check.
        Collider[] colliders = Physics.OverlapSphere(detectorAnchor.position,
            detectorRadius,
            LayerMask.GetMask("DynamicObject"),
            QueryTriggerInteraction.Ignore);

        foreach (Collider collider in colliders)
        {
            var iceCreamScoop = collider.GetComponentElseParent<IceCreamScoop>();
            // One scoop can own several colliders; Contains keeps it listed once.
            if (iceCreamScoop && !iceCreamScoops.Contains(iceCreamScoop))
            {
                iceCreamScoops.Add(iceCreamScoop);
            }
        }

        return iceCreamScoops;
    }

    private void OnDrawGizmosSelected()
    {
        if (detectorAnchor)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireSphere(detectorAnchor.position, detectorRadius);
        }
    }
}
