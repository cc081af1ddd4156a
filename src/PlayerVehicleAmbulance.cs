/*
 * Animates an ambulance's two rear doors on the server. It moves one shared angle toward 0 or 90
 * degrees at 200 degrees per second and writes it as opposite spring targets on the two hinges.
 * ToggleDoor flips the direction and starts the movement, and FixedUpdate stops once the angle
 * lands exactly on an end. When the vehicle object is replaced, the spring settings and door
 * rotations are copied to the replacement.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class PlayerVehicleAmbulance : MonoBehaviour
{
	[SerializeField]
	private HingeJoint leftDoorJoint;

	[SerializeField]
	private HingeJoint rightDoorJoint;

	private PlayerVehicle playerVehicle;
	private bool bIsOpening;
	private bool bIsMoving;
	/// <summary>
	/// JointSpring is a struct, so these copies are edited and then assigned back to the joints to
	/// take effect.
	/// </summary>
	private JointSpring leftDoorSpring;
	private JointSpring rightDoorSpring;
	private float rotation;

	private const float DoorSpeed = 200f;
	private const float DoorClosed = 0f;
	private const float DoorOpen = 90f;

	private void Awake()
	{
		playerVehicle = GetComponent<PlayerVehicle>();

		if (leftDoorJoint && rightDoorJoint)
		{
			leftDoorSpring = leftDoorJoint.spring;
			rightDoorSpring = rightDoorJoint.spring;
		}

		var dynamicObject = GetComponent<WorldDynamicObject>();
		if (dynamicObject)
		{
			dynamicObject.onReplacement += OnReplacement;
		}
	}

	private void FixedUpdate()
	{
		if (!bIsMoving || !playerVehicle || playerVehicle.networkObject == null || !playerVehicle.networkObject.IsServer())
		{
			return;
		}

		if (!leftDoorJoint || !rightDoorJoint)
		{
			return;
		}

		if (bIsOpening)
		{
			// At a 0.02 s fixed step this moves 4 degrees per step, so a full opening takes 23
			// steps. MoveTowards lands exactly on the target, which the equality checks rely on.
			rotation = Mathf.MoveTowards(rotation, DoorOpen, Time.fixedDeltaTime * DoorSpeed);
			bIsMoving = !IsDoorOpened();
		}
		else
		{
			rotation = Mathf.MoveTowards(rotation, DoorClosed, Time.fixedDeltaTime * DoorSpeed);
			bIsMoving = !IsDoorClosed();
		}

		rotation = Mathf.Clamp(rotation, 0f, DoorOpen);
		leftDoorSpring.targetPosition = rotation;
		// Negated so the two doors swing as mirror images.
		rightDoorSpring.targetPosition = -rotation;
		leftDoorJoint.spring = leftDoorSpring;
		rightDoorJoint.spring = rightDoorSpring;
	}

	public bool IsDoorOpened()
	{
		return rotation == DoorOpen;
	}

	public bool IsDoorClosed()
	{
		return rotation == DoorClosed;
	}

	public void ToggleDoor()
	{
		bIsMoving = true;
		bIsOpening = !bIsOpening;
	}

	private void OnReplacement(HawkNetworkObject replacementObject)
	{
		var networkBehaviour = replacementObject.GetNetworkBehaviour();
		if (networkBehaviour)
		{
			var vehicleAmbulance = networkBehaviour.GetComponent<PlayerVehicleAmbulance>();
			if (vehicleAmbulance && leftDoorJoint && rightDoorJoint)
			{
				// Copies the current spring targets and door poses so the replacement's doors
				// appear where these were.
				vehicleAmbulance.leftDoorJoint.spring = leftDoorSpring;
				vehicleAmbulance.rightDoorJoint.spring = rightDoorSpring;
				vehicleAmbulance.leftDoorJoint.transform.localRotation = leftDoorJoint.transform.localRotation;
				vehicleAmbulance.rightDoorJoint.transform.localRotation = rightDoorJoint.transform.localRotation;
			}
		}
	}
}
