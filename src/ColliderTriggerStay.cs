using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Reports trigger enter, exit and stay for non-trigger colliders in the allowed layers
/// </summary>
[DisallowMultipleComponent]
public class ColliderTriggerStay : MonoBehaviour
{
    public Action<ColliderTriggerStay, Collider> onTriggerEnter;
    public Action<ColliderTriggerStay, Collider> onTriggerExit;
    public Action<ColliderTriggerStay, Collider> onTriggerStay;

    /// <summary>
    /// int.MaxValue sets bits 0 to 30 only, so by default layer 31 never passes: 1 &lt;&lt; 31 is
    /// negative, and masking it with int.MaxValue gives 0.
    /// </summary>
    [SerializeField] private LayerMask allowMask = int.MaxValue;

    private List<Collider> colliders = new List<Collider>();

    private void FixedUpdate()
    {
        // Destroyed entries are pruned only while a stay listener exists.
        if(onTriggerStay != null)
        {
            // The loop runs backwards so that RemoveAt never skips the next entry.
            for(int i = colliders.Count -1; i >= 0; i--)
            {
                if(colliders[i])
                {
                    onTriggerStay.Invoke(this, colliders[i]);
                }
                else
                {
                    colliders.RemoveAt(i);
                }
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Is in our allowed mask and not another trigger
        if (((1 << other.gameObject.layer) & allowMask) != 0 && other.isTrigger == false)
        {
            colliders.Add(other);
            onTriggerEnter?.Invoke(this, other);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Is in our allowed mask and not another trigger
        if (((1 << other.gameObject.layer) & allowMask) != 0 && other.isTrigger == false)
        {
            colliders.Remove(other);
            onTriggerExit?.Invoke(this, other);
        }
    }
}
