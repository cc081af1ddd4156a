/*
 * Opens a transport boat's door when the first vehicle enters its trigger and closes it when the
 * last one leaves, by changing the target angle of the door hinge's spring. The trigger component
 * counts the vehicles and raises the events; this class only responds to them.
 */
using UnityEngine;

/// <summary>
/// Used to script the transport door animation.
/// </summary>
[DisallowMultipleComponent]
public class PlayerTransportBoat : MonoBehaviour
{
    #region [Declarations]
    [SerializeField] private HingeJoint transportDoorHinge;
    [SerializeField] private VehicleTriggerEvent vehicleTriggerEvent;
    [SerializeField] private float openTargetAngle = 75.0f;
    #endregion

    #region [MonoBehaviour Methods]
    private void Awake()
    {
        // Without a trigger, nothing subscribes and the door keeps whatever spring target it was
        // given.
        if (vehicleTriggerEvent)
        {
            vehicleTriggerEvent.onFirstVehicleEntered += OnFirstVehicleEntered;
            vehicleTriggerEvent.onLastVehicleExited += OnLastVehicleExited;
        }
    }

    private void OnFirstVehicleEntered(PlayerVehicle playerVehicle)
    {
        if (transportDoorHinge)
        {
            // HingeJoint.spring returns a struct copy, so it must be modified and assigned back
            // for the change to take effect.
            var modifiableSpring = transportDoorHinge.spring;
            modifiableSpring.targetPosition = openTargetAngle;
            transportDoorHinge.spring = modifiableSpring;
        }
    }

    private void OnLastVehicleExited(PlayerVehicle playerVehicle)
    {
        if (transportDoorHinge)
        {
            var modifiableSpring = transportDoorHinge.spring;
            // Zero degrees is the closed position, relative to the hinge's rest angle.
            modifiableSpring.targetPosition = 0.0f;
            transportDoorHinge.spring = modifiableSpring;
        }
    }
    #endregion
}
