/*
 * Keeps a scooter upright. Each physics step while the vehicle is enabled, a roll torque pushes
 * its local z angle toward zero, growing with the angle. The component's enabled flag follows the
 * vehicle's enabled state, which gates FixedUpdate.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class Scooter : MonoBehaviour
{
    const float ConstantForce = 2f;

    Rigidbody rigidbody;

    void Start()
    {
        PlayerVehicle playerVehicle = GetComponent<PlayerVehicle>();
        if(playerVehicle)
        {
            OnVehicleEnabledChanged(playerVehicle.IsVehicleEnabled());
            playerVehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;
        }

        PlayerVehicleMovement playerVehicleMovement = playerVehicle.GetVehicleMovementBase();
        if(playerVehicleMovement)
        {
            rigidbody = playerVehicleMovement.GetRigidbody();
        }
    }

    void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        enabled = bVehicleEnabled;
    }

    void FixedUpdate()
    {
        // DeltaAngle gives the signed shortest difference. At z = 350 it returns 10, so the roll
        // acceleration is 10 * 2 = 20 about local forward.
        float angle = Mathf.DeltaAngle(transform.localEulerAngles.z, 0f);
        rigidbody.AddRelativeTorque(Vector3.forward * angle * ConstantForce, ForceMode.Acceleration);
    }
}
