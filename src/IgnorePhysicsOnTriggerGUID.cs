/*
 * Stops the colliders of GUID-identified objects from colliding with water-interacting objects
 * while those objects are inside this trigger. GUID objects are gathered in Awake and kept current
 * through manager callbacks registered while the component is enabled. Each entering collider is
 * reference counted, and its collisions come back once the count reaches zero on exit.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ignores all physics found in the given area
/// </summary>
public class IgnorePhysicsOnTriggerGUID : MonoBehaviour
{
    /// <summary>
    /// Each entry is parsed with new Guid, which throws on a malformed string.
    /// </summary>
    [SerializeField] private string[] objectGUIDsToIgnoreOnTrigger;

    /// <summary>
    /// Colliders of the matched GUID objects, ignored against each water-interacting collider
    /// inside the trigger.
    /// </summary>
    private List<Collider> ignoreColliders = new List<Collider>();

    /// <summary>
    /// Water-interacting colliders that are inside now, each with the number of enter events not
    /// yet matched by an exit.
    /// </summary>
    private Dictionary<Collider, int> objectColliders = new Dictionary<Collider, int>();

    private void Awake()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string guidString in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid guid = new System.Guid(guidString);

                // Picks up objects already assigned at Awake. Objects assigned later arrive
                // through the callbacks registered in OnEnable, which Unity runs after Awake.
                List<GUIDComponent> assignedComponents = GUIDComponentManager.Instance.GetGUIDComponents(guid);

                if (assignedComponents != null)
                {
                    foreach (GUIDComponent component in assignedComponents)
                    {
                        if (component)
                        {
                            AddColliders(component);
                        }
                    }
                }
            }
        }
    }

    private void OnEnable()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string guidString in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid guid = new System.Guid(guidString);

                GUIDComponentManager.Instance.AddAssignedCallback(guid, AddColliders);
                GUIDComponentManager.Instance.AddUnassignedCallback(guid, RemoveColliders);
            }
        }
    }

    private void OnDisable()
    {
        if (objectGUIDsToIgnoreOnTrigger != null)
        {
            foreach (string guidString in objectGUIDsToIgnoreOnTrigger)
            {
                System.Guid guid = new System.Guid(guidString);

                GUIDComponentManager.Instance.RemoveAssignedCallback(guid, AddColliders);
                GUIDComponentManager.Instance.RemoveUnassignedCallback(guid, RemoveColliders);
            }
        }
    }

    private void AddColliders(GUIDComponent guidComponent)
    {
        Collider[] colliders = guidComponent.GetComponentsInChildren<Collider>();

        foreach (Collider collider in colliders)
        {
            // Connect to all pre-existing objects
            foreach (KeyValuePair<Collider, int> kVP in objectColliders)
            {
                // Objects already inside the trigger are caught up here, since their enter event
                // has already fired.
                Physics.IgnoreCollision(collider, kVP.Key, true);
            }
        }

        ignoreColliders.AddRange(colliders);
    }

    private void RemoveColliders(GUIDComponent guidComponent)
    {
        Collider[] colliders = guidComponent.GetComponentsInChildren<Collider>();

        foreach (Collider collider in colliders)
        {
            // Only the list changes, so later entries are no longer ignored against these
            // colliders. Pairs set earlier keep their ignore state.
            ignoreColliders.Remove(collider);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Ignore if object is water interact
        if (other.GetComponentElseParent<IWaterInteract>() != null)
        {
            foreach (Collider ignoreCollider in ignoreColliders)
            {
                // Applied again on every enter, so colliders added since the first entry are
                // covered too.
                Physics.IgnoreCollision(ignoreCollider, other, true);
            }

            int count;
            // A collider that enters twice, for example, stands at 2. Its exits bring it to 1 and
            // then 0, and collisions come back only at 0.
            if (objectColliders.TryGetValue(other, out count))
            {
                objectColliders[other] = count + 1;
                return;
            }
            else
            {
                objectColliders.Add(other, 1);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        // Ignore if object is water interact
        if (other.GetComponentElseParent<IWaterInteract>() != null)
        {
            int count;
            if (objectColliders.TryGetValue(other, out count))
            {
                objectColliders[other] = --count;
                if (count <= 0)
                {
                    objectColliders.Remove(other);
                    foreach (Collider ignoreCollider in ignoreColliders)
                    {
                        // Collisions come back only for colliders still in the list at the time of
                        // the exit.
                        Physics.IgnoreCollision(ignoreCollider, other, false);
                    }
                }
            }
        }
    }
}
