using HawkNetworking;
using UnityEngine;

/// <summary>
/// Destroys all networked objects that enter the trigger
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Collider))]
public class DestroyBarrier : MonoBehaviour
{
    [SerializeField] private bool bDestroyCharacters = true;
    [SerializeField] private bool bDestroyVehicles = true;
    [SerializeField] private bool bDestroyProps = true;

    private void OnTriggerEnter(Collider other)
    {
        // Only execute code on the server and only with non-trigger colliders
        if (!HawkNetworkManager.DefaultInstance.IsServer() || other.isTrigger)
        {
            return;
        }

        // See if we've found a networked game object
        HawkNetworkBehaviour networkBehaviour = other.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour != null)
        {
            // Get our network object
            HawkNetworkObject networkObject = networkBehaviour.networkObject;
            if (networkObject != null)
            {
                // Check if the behaviour requires custom logic
                if (networkBehaviour is PlayerCharacter && bDestroyCharacters)
                {
                    PlayerCharacter character = networkBehaviour as PlayerCharacter;
                    if (!character)
                    {
                        return;
                    }
                    character.Kill();
                }
                else if (networkBehaviour is PlayerVehicle && bDestroyVehicles)
                {
                    PlayerVehicle vehicle = networkBehaviour as PlayerVehicle;
                    // Wheel colliders entering are ignored, so only the vehicle's other colliders
                    // destroy it.
                    if (other.GetComponentElseParent<WheelCollider>() || !vehicle)
                    {
                        return;
                    }
                    vehicle.DestroyGameObject();
                }
                else if (networkBehaviour is DynamicObject && bDestroyProps)
                {
                    networkObject.Destroy();
                }
                else
                {
                    // Unmatched objects are left active.
                    return;
                }

                // Every handled case also deactivates the object at once, which disables its
                // colliders for further trigger events.
                networkBehaviour.gameObject.SetActive(false);
            }
        }
    }
}
