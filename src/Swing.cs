/*
 * Lets a seated player pump a swing. While there is a driver, the server applies an impulse each
 * physics step at the seat, along the seat's forward axis, scaled by the vertical input. The
 * component enables itself only while ActionEnterExitInteract has a driver. It gets its network
 * object through the network-start callback of the nearest HawkNetworkBehaviour. When a player
 * exits while the swing spins fast, the server ragdolls them.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(PlayerSwingInput))]
[RequireComponent(typeof(ActionEnterExitInteract))]
public class Swing : MonoBehaviour
{
	private const float Player_SwingForce_Push = 10f;

	private Rigidbody rigidbody;

	private HawkNetworkBehaviour networkBehaviour;

	private HawkNetworkObject networkObject;

	private PlayerSwingInput playerSwingInput;

	private ActionEnterExitInteract actionInteract;

	private PlayerSeat driversSeat;

	private HawkTransformSync transformSync;

	private void Awake()
	{
		rigidbody = GetComponent<Rigidbody>();
		networkBehaviour = UnityExtensions.GetComponentElseParent<HawkNetworkBehaviour>(base.gameObject);
		playerSwingInput = GetComponent<PlayerSwingInput>();
		actionInteract = GetComponent<ActionEnterExitInteract>();
		transformSync = GetComponent<HawkTransformSync>();
		if (actionInteract)
		{
			actionInteract.onDriverChanged += OnDriverChanged;
			actionInteract.onPlayerExited += OnPlayerExited;
			// Applies the driver state that already exists at startup.
			OnDriverChanged(actionInteract, null, actionInteract.GetDriverController());
		}
		if (networkBehaviour)
		{
			networkBehaviour.networkStart.AddCallback(NetworkStart);
		}
		base.enabled = false;
	}

	private void Start()
	{
		// The seat is fetched in Start, after every Awake has run.
		driversSeat = actionInteract.GetDriversSeat();
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	private void FixedUpdate()
	{
		if (networkObject == null)
		{
			return;
		}
		// Only the server simulates, and only while a driver exists.
		if (networkObject.IsServer() && actionInteract.GetDriverController())
		{
			SimulateSwing(playerSwingInput.GetLatestInput());
		}
	}

	private void SimulateSwing(SwingInput input)
	{
		if (!rigidbody)
		{
			return;
		}
		if (driversSeat)
		{
			Transform seatTransform = driversSeat.GetSeatTransform();
			if (seatTransform)
			{
				// Input is clamped to ±1 and scaled by 10. With a 0.02 s step, full input adds an
				// impulse of 10 per step, or 500 per second.
				float vertical = Mathf.Clamp(input.vertical, -1f, 1f);
				vertical *= Player_SwingForce_Push;
				rigidbody.AddForceAtPosition(seatTransform.forward * vertical, seatTransform.position, ForceMode.Impulse);
			}
		}
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		// A null or destroyed controller converts to false and disables FixedUpdate.
		base.enabled = currentDriver;
	}

	private void OnPlayerExited(PlayerController playerController)
	{
		// Exiting while the swing spins at 5 rad/s or more ragdolls the player, on the server
		// only.
		if (networkObject != null && networkObject.IsServer() && playerController && rigidbody && rigidbody.angularVelocity.magnitude >= 5f)
		{
			PlayerCharacter playerCharacter = playerController.GetPlayerCharacter();
			if (playerCharacter)
			{
				RagdollController ragdollController = playerCharacter.GetRagdollController();
				if (ragdollController)
				{
					ragdollController.Ragdoll();
				}
			}
		}
	}
}
