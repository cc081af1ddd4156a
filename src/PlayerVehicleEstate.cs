/*
 * Swings an estate car's single door on the server by moving the hinge spring target toward the
 * joint's upper or lower limit at 200 degrees per second. The component starts disabled and
 * ToggleDoor enables it, so FixedUpdate runs only while the door is moving and disables the
 * component again when the door arrives. A replacement object receives the current spring and door
 * rotation.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class PlayerVehicleEstate : MonoBehaviour
{
	[SerializeField]
	private HingeJoint doorJoint;

	private PlayerVehicle playerVehicle;
	private bool bIsOpening;
	private bool bIsMoving;
	private JointSpring spring;

	private const float DoorSpeed = 200f;

	private void Awake()
	{
		playerVehicle = GetComponent<PlayerVehicle>();
		if (doorJoint)
		{
			spring = doorJoint.spring;
		}

		var dynamicObject = GetComponent<WorldDynamicObject>();
		if (dynamicObject)
		{
			dynamicObject.onReplacement += OnReplacement;
		}

		// Stays disabled until ToggleDoor, so FixedUpdate does no work while the door is at rest.
		enabled = false;
	}

	private void FixedUpdate()
	{
		if (!bIsMoving || !playerVehicle || playerVehicle.networkObject == null || !playerVehicle.networkObject.IsServer())
		{
			return;
		}

		if (!doorJoint)
		{
			return;
		}

		if (bIsOpening)
		{
			// Like a JointSpring, limits are read from the joint each step, so the swing range
			// follows the joint's configured min and max.
			spring.targetPosition = Mathf.MoveTowards(spring.targetPosition, doorJoint.limits.max, Time.fixedDeltaTime * DoorSpeed);
			bIsMoving = !IsDoorOpened();
		}
		else
		{
			spring.targetPosition = Mathf.MoveTowards(spring.targetPosition, doorJoint.limits.min, Time.fixedDeltaTime * DoorSpeed);
			bIsMoving = !IsDoorClosed();
		}

		spring.targetPosition = Mathf.Clamp(spring.targetPosition, doorJoint.limits.min, doorJoint.limits.max);
		// The struct copy must be assigned back for the joint to use the new target.
		doorJoint.spring = spring;

		if (!bIsMoving)
		{
			enabled = false;
		}
	}

	public bool IsDoorOpened()
	{
		if (doorJoint)
		{
			// Both sides are truncated to int, so values in the same whole degree, such as 89.7
			// and 89.2, count as equal.
			return (int)doorJoint.spring.targetPosition == (int)doorJoint.limits.max;
		}
		return false;
	}

	public bool IsDoorClosed()
	{
		if (doorJoint)
		{
			return (int)doorJoint.spring.targetPosition == (int)doorJoint.limits.min;
		}
		return false;
	}

	public void ToggleDoor()
	{
		bIsMoving = true;
		bIsOpening = !bIsOpening;
		enabled = true;
	}

	private void OnReplacement(HawkNetworkObject replacementObject)
	{
		var networkBehaviour = replacementObject.GetNetworkBehaviour();
		if (networkBehaviour)
		{
			var vehicleEstate = networkBehaviour.GetComponent<PlayerVehicleEstate>();
			if (vehicleEstate && doorJoint)
			{
				vehicleEstate.doorJoint.spring = spring;
				vehicleEstate.doorJoint.transform.localRotation = doorJoint.transform.localRotation;
			}
		}
	}
}
