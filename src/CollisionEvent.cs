/*
 * Relays Unity's collision enter and exit callbacks to UnityEvents set in the inspector, passing
 * this component and the Collision data so one listener can tell its sources apart.
 */
using System;
using UnityEngine;

/// <summary>
/// Serializable so both events can be edited in the inspector.
/// </summary>
[Serializable] public class CollisionUnityEvent : UnityEngine.Events.UnityEvent<CollisionEvent, Collision> { }

/// <summary>
/// Forwards collision enter and exit to unity events
/// </summary>
[DisallowMultipleComponent]
public class CollisionEvent : MonoBehaviour
{
    [SerializeField] public CollisionUnityEvent onCollisionEnter;
    [SerializeField] public CollisionUnityEvent onCollisionExit;

    private void OnCollisionEnter(Collision other)
    {
        onCollisionEnter?.Invoke(this, other);
    }

    private void OnCollisionExit(Collision other)
    {
        onCollisionExit?.Invoke(this, other);
    }
}
