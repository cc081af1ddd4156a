/*
 * Lifts non-ragdoll rigidbodies at a fixed upward speed while they are inside this trigger. Entry
 * and exit events maintain rigidbodiesInBeam, and FixedUpdate overwrites only the y velocity of
 * each listed body with UpForce on every physics step, keeping its horizontal motion.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 
/// Sets the velocity of body up while inside it
/// 
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class GravityBeam : MonoBehaviour
{
    /// <summary>
    /// A List, so a body entering through two colliders is added twice and needs two exits to be
    /// removed.
    /// </summary>
    private readonly List<Rigidbody> rigidbodiesInBeam = new();

    private const float UpForce = 10f;
    
    private void FixedUpdate()
    {
        foreach (Rigidbody body in rigidbodiesInBeam)
        {
            if (!body)
                continue;

            var velocity = body.velocity;
            velocity.y = UpForce;
            body.velocity = velocity;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.attachedRigidbody && !other.attachedRigidbody.isKinematic && other.gameObject.layer != LayerMask.NameToLayer("Ragdoll"))
        {
            rigidbodiesInBeam.Add(other.attachedRigidbody);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.attachedRigidbody && !other.attachedRigidbody.isKinematic)
        {
            rigidbodiesInBeam.Remove(other.attachedRigidbody);
        }
    }

    public void SetGravityBeam(bool bIsEnabled)
    {
        enabled = bIsEnabled;
    }
}
