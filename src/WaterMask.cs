/*
 * A trigger volume that tracks IWaterInteract objects inside it and notifies them on their first
 * entry and last exit. It also keeps a list of colliders, gathered from the GUID-referenced
 * objects, with which anything inside must not physically collide. Those colliders are collected
 * in Awake for objects that already exist, and through GUIDComponentManager callbacks while the
 * mask is enabled. Entering colliders get their collisions with the list switched off, and leaving
 * colliders get them switched back on. The entering rigidbody's wheel colliders are handled per
 * interact rather than per collider.
 */
using MeshCombineStudio;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WaterMask : MonoBehaviour
{
    //Sometimes we add a collider of an object and this object should check as inactive.
    //Because then the trigger would not call.
    //So the water will try to ignore the collider physically.
    List<Collider> ignoreColliders = new List<Collider>();

    /// <summary>
    /// This is bound to the colliders. Because the colliders can be disabled or destroyed 
    /// and stay forever in a list with waterinteracts.
    /// </summary>
    Dictionary<Collider, int> objectColliders = new Dictionary<Collider, int>();
    /// <summary>
    /// Counts overlapping colliders per interact. The enter callback fires when the count goes from
    /// 0 to 1, and the exit callback when it returns to 0.
    /// </summary>
    Dictionary<IWaterInteract, int/*detect count*/> waterInteracts = new Dictionary<IWaterInteract, int>();

    [SerializeField] string[] objectGUIDsToIgnoreOnTrigger;

    void Awake()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string guidString in objectGUIDsToIgnoreOnTrigger)
            {
                // Guid.Parse throws on a malformed string, which would abort the rest of Awake.
                System.Guid guid = System.Guid.Parse(guidString);
                var guidComponents = GUIDComponentManager.Instance.GetGUIDComponents(guid);
                if (guidComponents != null)
                    foreach (var guidComponent in guidComponents)
                    {
                        // Unity's null check skips components that have been destroyed.
                        if(guidComponent)
                        AddColliders(guidComponent);
                    }
            }
        }
    }

    void OnEnable()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string guidString in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid guid = new System.Guid(guidString);
                // The callbacks are registered only while enabled, and OnDisable removes them with
                // the same guid and method.
                GUIDComponentManager.Instance.AddAssignedCallback(guid, AddColliders);
                GUIDComponentManager.Instance.AddUnassignedCallback(guid, RemoveColliders);
            }
        }
    }

    void OnDisable()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string guidString in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid guid = new System.Guid(guidString);
                if (GUIDComponentManager.InstanceExists)
                {
                    GUIDComponentManager.Instance.RemoveAssignedCallback(guid, AddColliders);
                    GUIDComponentManager.Instance.RemoveUnassignedCallback(guid, RemoveColliders);
                }
            }
        }
    }

    /// <summary>
    /// New colliders are ignored against every collider already inside the mask. They are then
    /// added to the list so that later entrants are ignored too.
    /// </summary>
    void AddColliders(GUIDComponent guidComponent)
    {
        Collider[] colliders = guidComponent.GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders)
        {
            foreach (var objectCollider in objectColliders)
            {
                Physics.IgnoreCollision(collider, objectCollider.Key, true);
            }
        }
        ignoreColliders.AddRange(colliders);
    }

    /// <summary>
    /// This only drops the colliders from the list; pairs already set to ignore each other keep
    /// that setting here.
    /// </summary>
    void RemoveColliders(GUIDComponent guidComponent)
    {
        Collider[] colliders = guidComponent.GetComponentsInChildren<Collider>();
        foreach (Collider collider in colliders)
        {
            ignoreColliders.Remove(collider);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        var waterInteract = other.GetComponentElseParent<IWaterInteract>();
        if (waterInteract != null)
        {
            // Runs for every entering collider, even when its interact is already counted.
            foreach(var ignoreCollider in ignoreColliders)
            {
                Physics.IgnoreCollision(ignoreCollider, other, true);
            }

            int count;
            if (waterInteracts.TryGetValue(waterInteract, out count))
            {
                // A repeat entry only raises the count; no callback fires.
                waterInteracts[waterInteract] = ++count;
            }
            else
            {
                waterInteracts.Add(waterInteract, 1);
                //Enter
                waterInteract.OnEnteredWaterMask(this, other);
                
                //Ignore wheelcolliders
                if (other.attachedRigidbody)
                {
                    var wheelColliders = other.attachedRigidbody.GetComponentsInChildren<WheelCollider>();
                    for (int i = 0; i < wheelColliders.Length; ++i)
                    {
                        var wCollider = wheelColliders[i];
                        foreach (var ignorecollider in ignoreColliders)
                        {
                            Physics.IgnoreCollision(ignorecollider, wCollider, true);
                        }
                    }
                }
            }

            // A separate per-collider count decides when that collider's collisions with the list
            // are restored.
            if(objectColliders.TryGetValue(other, out count))
            {
                objectColliders[other] = ++count;
            }
            else
            {
                objectColliders.Add(other, 1);
            }
        }
    }

    void OnTriggerExit(Collider other)
    {
        var waterInteract = other.GetComponentElseParent<IWaterInteract>();
        if (waterInteract != null)
        {
            int count;
            if(objectColliders.TryGetValue(other, out count))
            {
                // Decrements the stored value and reads back the new count in one step.
                count = --objectColliders[other];
                if(count <= 0)
                {
                    objectColliders.Remove(other);
                    foreach (var ignorecollider in ignoreColliders)
                    {
                        Physics.IgnoreCollision(ignorecollider, other, false);
                    }
                }
            }

            if (waterInteracts.TryGetValue(waterInteract, out count))
            {
                count = --waterInteracts[waterInteract];
                if (count <= 0)
                {
                    //Exit
                    if (other.attachedRigidbody)
                    {
                        var wheelColliders = other.attachedRigidbody.GetComponentsInChildren<WheelCollider>();
                        for (int i = 0; i < wheelColliders.Length; ++i)
                        {
                            var wCollider = wheelColliders[i];
                            foreach (var ignorecollider in ignoreColliders)
                            {
                                Physics.IgnoreCollision(ignorecollider, wCollider, false);
                            }
                        }
                    }
                    // The entry is removed before the callback, so the callback sees the interact
                    // as already gone.
                    waterInteracts.Remove(waterInteract);
                    waterInteract.OnExitedWaterMask(this, other);
                }
            }
        }
    }

    /// <summary>
    /// Shared by every mask, so this reusable buffer is only valid during a single RemoveFromMask
    /// call.
    /// </summary>
    static List<Collider> cacheColliders = new List<Collider>();
    /// <summary>
    /// Drops all of the object's colliders regardless of their counts and restores their
    /// collisions. Wheel colliders under it are included because WheelCollider is a Collider.
    /// OnExitedWaterMask is not called.
    /// </summary>
    public void RemoveFromMask(IWaterInteract waterInteract)
    {
        cacheColliders.Clear();
        waterInteract.GetGameObject().GetComponentsInChildren(cacheColliders);
        foreach(var collider in cacheColliders)
        {
            objectColliders.Remove(collider);
            foreach(var ignoreCollider in ignoreColliders)
            {
                Physics.IgnoreCollision(collider, ignoreCollider, false);
            }
        }
        waterInteracts.Remove(waterInteract);
    }
}
