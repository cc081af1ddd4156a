/*
 * Raises and lowers a hinged barrier arm as vehicles pass through its sensor triggers. The two
 * public trigger handlers act only when the sibling StaticObject's network object is the server.
 * Each resolves the IVehicle on the collider or its parents and feeds it into a per-vehicle
 * counter. A vehicle may have several colliders inside the sensors at once, so it only counts as
 * gone when its last collider leaves. Opening and closing set the hinge spring's target angle, and
 * the joint swings the arm toward it.
 */
#region

using System.Collections.Generic;
using UnityEngine;

#endregion

[RequireComponent(typeof(StaticObject))]
[RequireComponent(typeof(HawkTransformSync))]
[DisallowMultipleComponent]
public class ArmBarrier : MonoBehaviour
{
	/// <summary>
	/// Hinge spring target, in degrees, for the raised arm; 0 is lowered.
	/// </summary>
	private const float OpenAngle = 75f;

    [SerializeField]
    private HingeJoint armJoint;

    private StaticObject staticObject;
    /// <summary>
    /// Number of each vehicle's colliders currently inside any sensor; an entry is removed when its
    /// count drops to zero.
    /// </summary>
    private readonly Dictionary<IVehicle, int> vehiclesInSensors = new Dictionary<IVehicle, int>();

    private void Awake()
    {
        staticObject = GetComponent<StaticObject>();
    }

    private void OnFirstVehicleEnter()
    {
        if (armJoint)
        {
            // JointSpring is a struct, so it is copied, edited and assigned back; editing
            // armJoint.spring in place would not change the joint.
            var spring = armJoint.spring;
            spring.targetPosition = OpenAngle;
            armJoint.spring = spring;
        }
    }

    private void OnLastVehicleExit()
    {
        if (!armJoint)
        {
            return;
        }

        var spring = armJoint.spring;
        spring.targetPosition = 0;
        armJoint.spring = spring;
    }

    private void OnVehicleEnter(IVehicle vehicle, Collider collider)
    {
        if (vehiclesInSensors.TryGetValue(vehicle, out var value))
        {
            // Another collider of an already counted vehicle only raises its count and does not
            // reopen the arm.
            vehiclesInSensors[vehicle]++;
            return;
        }

        vehiclesInSensors.Add(vehicle, 1);

        if (vehiclesInSensors.Count >= 1)
        {
            OnFirstVehicleEnter();
        }
    }

    private void OnVehicleExit(IVehicle vehicle, Collider collider)
    {
        if (vehiclesInSensors.TryGetValue(vehicle, out var value))
        {
            // Example: a car with two colliders counts 2. The first exit leaves 1 and keeps the
            // arm up; the second reaches 0, removes the car and, if no other vehicle remains,
            // lowers the arm.
            value = --vehiclesInSensors[vehicle];

            if (value <= 0)
            {
                vehiclesInSensors.Remove(vehicle);
                if (vehiclesInSensors.Count <= 0)
                {
                    OnLastVehicleExit();
                }
            }
        }
    }

    public void OnSensorTriggerEnter(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        // Clients skip sensor events, so the counts and arm target are driven only on the server.
        if (!staticObject || staticObject.networkObject == null || !staticObject.networkObject.IsServer())
        {
            return;
        }

        var vehicle = collider.gameObject.GetComponentElseParent<IVehicle>();
        if (vehicle != null)
        {
            OnVehicleEnter(vehicle, collider);
        }
    }

    public void OnSensorTriggerExit(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        if (!staticObject || staticObject.networkObject == null || !staticObject.networkObject.IsServer())
        {
            return;
        }

        var vehicle = collider.gameObject.GetComponentElseParent<IVehicle>();
        if (vehicle != null)
        {
            OnVehicleExit(vehicle, collider);
        }
    }
}
