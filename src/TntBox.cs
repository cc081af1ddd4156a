/*
 * Acts as an endless TNT dispenser. Grabbing the box spawns a networked TNT prefab at the spawn
 * point and forces the grabbing hand to hold the new TNT instead of the box. After that there is a
 * half-second cooldown before the box can be grabbed again.
 */
using UnityEngine;

public class TntBox : MonoBehaviour, IGrabInteract
{
    [SerializeField] private GameObject tntPrefab;
    [SerializeField] private Transform spawnTransform;

    private float lastGrabTime;

    public bool IsGrabable()
    {
        return Time.time - lastGrabTime >= 0.5f;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (!spawnTransform)
        {
            // Falling back to the box's own transform lets the prefab spawn even when no spawn
            // point is assigned.
            spawnTransform = transform;
        }

        NetworkPrefab.SpawnNetworkPrefab(
            tntPrefab.gameObject, 
            (networkBehaviour) => 
            {
                if (networkBehaviour && handJoint)
                {
                    Collider[] boxColliders = GetComponentsInChildren<Collider>();
                    Collider[] spawnedColliders = networkBehaviour.GetComponentsInChildren<Collider>();

                    foreach (Collider boxCollider in boxColliders)
                    {
                        foreach (Collider spawnedCollider in spawnedColliders)
                        {
                            // The new TNT appears at the box, so each pair of box and TNT
                            // colliders is set to ignore each other and the two do not push apart.
                            Physics.IgnoreCollision(boxCollider, spawnedCollider, true);
                        }
                    }

                    Collider newCollider = networkBehaviour.GetComponentInChildren<Collider>();

                    Vector3 point = handJoint.GetAnchorTransform().position;
                    // Grabbing at the point on the collider nearest the hand anchor, converted
                    // into the TNT's local space, stops the hand from snapping to the object's
                    // centre.
                    Vector3 closestPoint = newCollider.ClosestPoint(point);

                    handJoint.ForceGrab(
                        networkBehaviour.gameObject, 
                        networkBehaviour.transform.InverseTransformPoint(closestPoint),
                        true);

                    lastGrabTime = Time.time;
                }
            },
            spawnTransform.position,
            Quaternion.identity);
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {        
    }
}
