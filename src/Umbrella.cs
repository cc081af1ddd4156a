/*
 * Keeps an umbrella kinematic until the server sees a player arm grab it or a collision with
 * relative speed of at least 2. After that, physics moves it. On a hard hit, a
 * PlayerVehicleMovement found on the other object or its parents gets ApplyPreviousVelocity, and
 * release never makes the body kinematic again.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(DynamicObject))]
public class Umbrella : MonoBehaviour, IGrabInteract
{
    private const float NonKinematicForce = 2.0f;

    private Rigidbody rigidbody;

    private void Awake()
    {
        rigidbody = GetComponent<Rigidbody>();
        // Every peer starts kinematic, and only the server later changes it.
        rigidbody.isKinematic = true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (!HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        rigidbody.isKinematic = false;
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {

    }

    public bool IsGrabable()
    {
        return true;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (!HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        if (collision.relativeVelocity.magnitude >= NonKinematicForce)
        {
            PlayerVehicleMovement vehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
            if (vehicleMovement)
            {
                vehicleMovement.ApplyPreviousVelocity();
            }

            rigidbody.isKinematic = false;
        }
    }
}
