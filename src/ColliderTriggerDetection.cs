using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Requires a collider component to work as a single collider event, component for triggers only
/// </summary>
[RequireComponent(typeof(Collider))]
public class ColliderTriggerDetection : MonoBehaviour
{
    [SerializeField] public ColliderTriggerDetectionUnityEvent onTriggerEnter; // On trigger enter event
    [SerializeField] public ColliderTriggerDetectionUnityEvent onTriggerExit; // On trigger exit event

    // Collision list
    private List<Collider> collision = new List<Collider>();

    // Set the collider on this object to be a trigger
    private void Awake()
    {
        Collider component = GetComponent<Collider>();
        if(component) component.isTrigger = true;
    }

    // On trigger enter with a collider that isn't a parent, add it to the collision list and invoke the on trigger enter event
    private void OnTriggerEnter(Collider other)
    {
        // IsChildOf is also true when other is this transform itself, so colliders on this object
        // and its parents are never reported.
        if (!transform.IsChildOf(other.transform))
        {
            // A collider that enters twice is listed twice, and each exit removes only one entry.
            collision.Add(other);
            onTriggerEnter?.Invoke(this, other);
        }
    }

    // On trigger exit with a collider that isn't a parent, remove it from the collision list and invoke the on trigger exit event
    private void OnTriggerExit(Collider other)
    {
        if (!transform.IsChildOf(other.transform))
        {
            collision.Remove(other);
            onTriggerExit?.Invoke(this, other);
        }
    }

    // whether their are still colliders in the list
    public bool HasCollision()
    {
        // Remove missing references
        collision.RemoveAll(x => !x);

        // Check if out collision list has given us a element
        return collision.Count > 0;
    }

    // Gets all the colliders we're overlapping
    public List<Collider> GetOverlappingColliders()
    {
        // This is the live list, not a copy, and it can still hold destroyed colliders until
        // HasCollision prunes them.
        return collision;
    }
}
/// <summary>
/// Arguments are the sending component and the collider involved.
/// </summary>
[Serializable] public class ColliderTriggerUnityEvent : UnityEngine.Events.UnityEvent<ColliderTriggerEvent, Collider> { }

/// <summary>
/// Forwards trigger enter and exit to unity events
/// </summary>
[DisallowMultipleComponent]
public class ColliderTriggerEvent : MonoBehaviour
{
    [SerializeField] public ColliderTriggerUnityEvent onTriggerEnter;
    [SerializeField] public ColliderTriggerUnityEvent onTriggerExit;

    /// <summary>
    /// OnValidate runs only in the editor, so the colliders are saved as triggers rather than
    /// changed at runtime.
    /// </summary>
    private void OnValidate()
    {
        Collider[] colliders = GetComponents<Collider>();
        foreach (var collider in colliders)
        {
            collider.isTrigger = true;
        }
    }

    /// <summary>
    /// Overrides must call base, or the matching event stops firing.
    /// </summary>
    protected virtual void OnTriggerEnter(Collider other)
    {
        onTriggerEnter?.Invoke(this, other);
    }

    protected virtual void OnTriggerExit(Collider other)
    {
        onTriggerExit?.Invoke(this, other);
    }
}
