/*
 * Drives the UFO on the server from the latest UFOInput while it hovers, and gives its local
 * driver on-screen input hints for rising, sinking, the beam and the landing gear. Hovering turns
 * off gravity and holds the body at a target height and rotation through HawkMathUtils forces;
 * input moves that target and pushes the body, with weaker values while the beam is on. Gear
 * changes follow the beam's pattern: a request RPC to the server, a check that the sender is the
 * host or the driver, then an echo to clients. Each peer applies the change in
 * SetGearsUp_Internal, which also switches the engine and refreshes the hints.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

public class PlayerUFOMovement : PlayerVehicleAirMovement
{
	/// <summary>
	/// If the target height drifts more than this from the actual height, it snaps back to the
	/// body.
	/// </summary>
	private const float UFO_HEIGHT_TARGET_OUTOFRANGE_DISTANCE = 10f;

	/// <summary>
	/// Rate, in units per second at full input, at which the target height moves; the _BEAMED
	/// values apply while the beam is on.
	/// </summary>
	private const float UFO_HEIGHT_ACCELERATION = 10f;

	/// <summary>
	/// Velocity added per physics step at full forward input; the side value applies to strafing.
	/// </summary>
	private const float UFO_SPEED = 1f;

	private const float UFO_SIDE_SPEED = 0.5f;

	private const float UFO_HEIGHT_ACCELERATION_BEAMED = 5f;

	private const float UFO_SPEED_BEAMED = 0.6f;

	private const float UFO_SIDE_SPEED_BEAMED = 0.3f;

	private const string ActionID_ToggleGears = "Vehicle_Special_1";

	private const string ActionID_Beam = "VehicleFire";

	private const string ActionID_Up = "VehicleHeight:P";

	private const string ActionID_Down = "VehicleHeight:N";

	private byte RPC_SERVER_SET_GEARS;

	private byte RPC_CLIENT_SET_GEARS;

	[SerializeField]
	private PlayerUFOBeam ufoBeam;

	private bool bGearsUp;

	private bool bHovering;


	// Inputs
	private InputHintAction gearsAction;
	private InputHintAction beamAction;
	private PlayerUFOInput ufoInput;

	// Animations
	private Animator animator;
	/// <summary>
	/// Set by animation events. Gear requests are ignored while either animation is playing, unless
	/// forced.
	/// </summary>
	private bool bGearsAnimationFinished = true;
	private bool bUFOAnimationFinished = true;

	// Hover
	private float targetHeight;
	private Quaternion targetRotation = Quaternion.identity;

	/// <summary>
	/// Hint actions are built once and reused each time the hints are added.
	/// </summary>
	public PlayerUFOMovement()
	{
		this.gearsAction = new InputHintAction(this.GearsToggleInput);
		this.beamAction = new InputHintAction(this.UFOBeamInput);
	}

	protected override void Awake()
	{
		base.Awake();
		this.playerVehicle.onPlayerDriverChanged += this.OnPlayerDriverChanged;
	}

	protected override void Start()
	{
		base.Start();
		this.ufoInput = base.GetComponent<PlayerUFOInput>();
		this.targetHeight = this.rigidbody.position.y;
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_SERVER_SET_GEARS = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerSetGears));
		this.RPC_CLIENT_SET_GEARS = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetGears));
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		// Removes the driver's hints when this component is disabled.
		PlayerController driverPlayerController = this.playerVehicle.GetDriverPlayerController();
		if (driverPlayerController)
		{
			this.StopControlling(driverPlayerController);
		}
	}

	protected override void FixedUpdate_Special()
	{
		// Nothing runs, not even the base step, until the network object exists.
		if (this.networkObject == null)
        {
			return;
        }
		base.FixedUpdate_Special();
		// Only the server simulates, and only while hovering.
		bool bSimulate = this.networkObject.IsServer() && this.bHovering;
		if (bSimulate)
		{
			this.BalanceUFO();
			bool bHasInput = this.ufoInput;
			if (bHasInput)
			{
				this.SimulateUFOInput(this.ufoInput.GetLatestInput());
			}
		}
	}

	private void SimulateUFOInput(UFOInput input)
	{
		float speed;
		float sideSpeed;
		float heightAcceleration;
		if (this.ufoBeam.IsBeamOn())
		{
			speed = PlayerUFOMovement.UFO_SPEED_BEAMED;
			sideSpeed = PlayerUFOMovement.UFO_SIDE_SPEED_BEAMED;
			heightAcceleration = PlayerUFOMovement.UFO_HEIGHT_ACCELERATION_BEAMED;
		}
		else
		{
			speed = PlayerUFOMovement.UFO_SPEED;
			sideSpeed = PlayerUFOMovement.UFO_SIDE_SPEED;
			heightAcceleration = PlayerUFOMovement.UFO_HEIGHT_ACCELERATION;
		}
		// For example, full up input with acceleration 10 and a 0.02 step raises the target 0.2
		// per step, or 10 units per second; with the beam on, the rate is 5.
		this.targetHeight += input.heightInput * Time.fixedDeltaTime * heightAcceleration;
		// Target rotation is yaw from input, then pitch of 15° per unit of forward input and roll
		// of 10° against side input.
		this.targetRotation = Quaternion.AngleAxis(input.yRotationAngle, Vector3.up);
		this.targetRotation *= Quaternion.AngleAxis(input.acceleration * 15f, Vector3.right);
		this.targetRotation *= Quaternion.AngleAxis(-input.side * 10f, Vector3.forward);
		// VelocityChange ignores mass: full forward input adds 1 unit/s along the UFO's forward
		// axis each physics step (0.6 with the beam on).
		this.rigidbody.AddForce(base.transform.forward * input.acceleration * speed, ForceMode.VelocityChange);
		this.rigidbody.AddForce(base.transform.right * input.side * sideSpeed, ForceMode.VelocityChange);
		// Keeps the target within reach. For example, if the UFO is blocked at 14 while the target
		// has climbed to 25, the target resets to 14.
		bool bOutOfRange = Mathf.Abs(this.targetHeight - this.rigidbody.position.y) > PlayerUFOMovement.UFO_HEIGHT_TARGET_OUTOFRANGE_DISTANCE;
		if (bOutOfRange)
		{
			this.targetHeight = this.rigidbody.position.y;
		}
	}

	private void BalanceUFO()
	{
		Vector3 position = this.rigidbody.position;
		// The target point shares the body's x and z, so only the target height differs from the
		// current position.
		this.rigidbody.AddForce(HawkMathUtils.ComputeForce(this.rigidbody, new Vector3(position.x, this.targetHeight, position.z)));
		this.rigidbody.AddTorque(HawkMathUtils.ComputeTorque(this.rigidbody, this.targetRotation, 5f, 1f), ForceMode.Force);
	}

	private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		bool bHasDriver = currentDriver;
		if (bHasDriver)
		{
			this.StartControlling(currentDriver);
		}
		else
		{
			this.StopControlling(previousDriver);
		}
		// With no driver, the gears are forced down, skipping the animation wait.
		bool bNoDriver = !currentDriver;
		if (bNoDriver)
		{
			this.SetGearsUp(false, true);
		}
	}

	private void AnimationEvent_StartGearAnimation()
	{
		this.bGearsAnimationFinished = false;
	}

	private void AnimationEvent_StopGearAnimation()
	{
		this.bGearsAnimationFinished = true;
	}

	private void AnimationEvent_StartUFOAnimation()
	{
		this.bUFOAnimationFinished = false;
	}

	private void AnimationEvent_StopUFOAnimation()
	{
		this.bUFOAnimationFinished = true;
	}

	/// <summary>
	/// Re-adds the hints so the gear hint label matches the new gear state; acts only for a local
	/// driver.
	/// </summary>
	private void RefreshControlling()
	{
		bool bHasVehicle = this.playerVehicle;
		if (bHasVehicle)
		{
			PlayerController driverPlayerController = this.playerVehicle.GetDriverPlayerController();
			bool bLocalDriver = driverPlayerController && driverPlayerController.IsLocal();
			if (bLocalDriver)
			{
				this.StopControlling(driverPlayerController);
				this.StartControlling(driverPlayerController);
			}
		}
	}

	private void StartControlling(PlayerController playerController)
	{
		// Hints are added only on the driver's own machine.
		bool bNotLocal = !playerController || !playerController.IsLocal();
		if (!bNotLocal)
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			bool bHasInputHint = playerControllerInputHint;
			if (bHasInputHint)
			{
				playerControllerInputHint.AddHint(this, PlayerUFOMovement.ActionID_Up, "Up", null, 0, false);
				playerControllerInputHint.AddHint(this, PlayerUFOMovement.ActionID_Down, "Down", null, 0, false);
				playerControllerInputHint.AddHint(this, PlayerUFOMovement.ActionID_Beam, "Beam", this.beamAction, 0, false);
				// The label names the action the button will perform.
				playerControllerInputHint.AddHint(this, PlayerUFOMovement.ActionID_ToggleGears, this.bGearsUp ? "Gears Down" : "Gears Up", this.gearsAction, 0, false);
			}
		}
	}

	private void StopControlling(PlayerController playerController)
	{
		bool bNotLocal = !playerController || !playerController.IsLocal();
		if (!bNotLocal)
		{
			PlayerControllerInputHint playerControllerInputHint = playerController.GetPlayerControllerInputHint();
			bool bHasInputHint = playerControllerInputHint;
			if (bHasInputHint)
			{
				playerControllerInputHint.RemoveHint(this, PlayerUFOMovement.ActionID_Up);
				playerControllerInputHint.RemoveHint(this, PlayerUFOMovement.ActionID_Down);
				playerControllerInputHint.RemoveHint(this, PlayerUFOMovement.ActionID_Beam);
				playerControllerInputHint.RemoveHint(this, PlayerUFOMovement.ActionID_ToggleGears);
			}
		}
	}

	private void GearsToggleInput(InputHintData hintData, Player player)
	{
		// Toggles on press, not on hold.
		bool buttonDown = player.GetButtonDown(hintData.actionName);
		if (buttonDown)
		{
			this.SetGearsUp(!this.bGearsUp, false);
		}
	}

	private void UFOBeamInput(InputHintData hintData, Player player)
	{
		if (this.ufoBeam)
		{
			// Passes the held state on every poll; SetBeamOn sends only on change.
			this.ufoBeam.SetBeamOn(player.GetButton(hintData.actionName), false);
		}
	}

	private void TurnOnHovering()
	{
		this.SetHovering(true);
	}

	private void TurnOffHovering()
	{
		this.SetHovering(false);
	}

#region RPCs
	private void ServerSetGears(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bNotServer = !this.networkObject.IsServer();
		if (!bNotServer)
		{
			bool bHasVehicle = this.playerVehicle;
			if (bHasVehicle)
			{
				PlayerController driverPlayerController = this.playerVehicle.GetDriverPlayerController();
				bool isHost = info.sender.IsHost;
				if (!isHost)
				{
					// Non-host senders must own the current driver's object.
					bool bNotDriver = !driverPlayerController || driverPlayerController.networkObject.GetOwner() != info.sender;
					if (bNotDriver)
					{
						return;
					}
				}
			}
			bool bNewGearsUp = reader.ReadBoolean();
			// Echoes to clients first, then applies on the server.
			this.networkObject.SendRPC(this.RPC_CLIENT_SET_GEARS, true, RPCRecievers.ClientsAll, new object[] { bNewGearsUp });
			this.SetGearsUp_Internal(bNewGearsUp);
		}
	}

	private void ClientSetGears(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bIsServer = this.networkObject.IsServer();
		if (!bIsServer)
		{
			bool bNewGearsUp = reader.ReadBoolean();
			this.SetGearsUp_Internal(bNewGearsUp);
		}
	}
#endregion

#region Helper Methods
	private void SetHovering(bool bHovering)
	{
		this.bHovering = bHovering;
		bool bHasRigidbody = this.rigidbody;
		if (bHasRigidbody)
		{
			// Gravity is off while hovering. The target resets to the current height so the hover
			// force does not jump.
			this.rigidbody.useGravity = !bHovering;
			this.targetHeight = this.rigidbody.position.y;
		}
		bool bNoAnimator = !this.animator;
		if (bNoAnimator)
		{
			this.animator = base.GetComponent<Animator>();
		}
		bool bHasAnimator = this.animator;
		if (bHasAnimator)
		{
			this.animator.SetBool("bHovering", bHovering);
		}
	}

	private void SetGearsUp(bool bGearsUp, bool bForce = false)
	{
		bool bInvalid = this.networkObject == null || !this.playerVehicle;
		if (!bInvalid)
		{
			bool bNotForced = !bForce;
			if (bNotForced)
			{
				bool bAnimating = !this.bGearsAnimationFinished || !this.bUFOAnimationFinished;
				if (bAnimating)
				{
					return;
				}
			}
			// Clients may request only as the local driver; the server may request regardless of
			// driver.
			bool bNotServer = !this.networkObject.IsServer();
			if (bNotServer)
			{
				PlayerController driverPlayerController = this.playerVehicle.GetDriverPlayerController();
				bool bNotLocalDriver = !driverPlayerController || !driverPlayerController.IsLocal();
				if (bNotLocalDriver)
				{
					return;
				}
			}
			this.networkObject.SendRPC(this.RPC_SERVER_SET_GEARS, RPCRecievers.All, new object[] { bGearsUp });
		}
	}

	private void SetGearsUp_Internal(bool bGearsUp)
	{
		this.bGearsUp = bGearsUp;
		bool bNoAnimator = !this.animator;
		if (bNoAnimator)
		{
			this.animator = base.GetComponent<Animator>();
		}
		bool bHasAnimator = this.animator;
		if (bHasAnimator)
		{
			this.animator.SetBool("bGearsUp", bGearsUp);
		}
		// If the vehicle is a PlayerUFO, gears up starts the engine and gears down stops it.
		PlayerUFO playerUFO = this.playerVehicle as PlayerUFO;
		bool bIsUFO = playerUFO;
		if (bIsUFO)
		{
			bool bUp = bGearsUp;
			if (bUp)
			{
				playerUFO.TurnEngineOn();
			}
			else
			{
				playerUFO.TurnEngineOff();
			}
		}
		this.RefreshControlling();
	}
	#endregion
}
