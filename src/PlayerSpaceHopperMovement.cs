/*
 * Simulates the space hopper's bouncing movement, and only the server runs the simulation. With a
 * driver seated, each physics step sets the horizontal velocity from the latest input, keeps the
 * vertical velocity, and launches a bounce when ground lies within 1 unit below. A collision with
 * a strong enough upward impulse also bounces, and bounces are at least 0.5 s apart. A joint
 * spring turns the body to follow the camera yaw and is stiffer while someone drives. Each bounce
 * tells the sound component, which passes the sound on to clients.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(ConfigurableJoint))]
public class PlayerSpaceHopperMovement : PlayerVehicleLandMovement
{
	protected override void Awake()
	{
		base.Awake();
		this.spaceHopper = base.GetComponent<PlayerSpaceHopper>();
		// Subscribed here so that every driver change resets the spring strength.
		this.spaceHopper.onPlayerDriverChanged += this.OnDriverChanged;
		this.startRotation = base.transform.localRotation;
		this.joint = base.GetComponent<ConfigurableJoint>();
		if (this.joint)
		{
			this.joint.rotationDriveMode = RotationDriveMode.XYAndZ;
			this.joint.configuredInWorldSpace = false;
			this.joint.swapBodies = true;
			this.joint.axis = Vector3.up;
			this.joint.secondaryAxis = Vector3.right;
			// Starts with the no-driver spring.
			this.SetTargetRotation(false);
		}
		// Water layers are left out so the ground check does not treat water as ground.
		this.collideMask = ~LayerMask.GetMask(new string[]
		{
			"Water",
			"WaterCollide"
		});
	}

	protected override void Start()
	{
		base.Start();
		this.spaceHopperSound = this.spaceHopper.GetPlayerSpaceHopperSound();
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		// A driver that is present counts as true and turns on the stiffer spring.
		this.SetTargetRotation(currentDriver);
	}

	protected override void FixedUpdate_Special()
	{
		if (this.networkObject == null)
		{
			return;
		}
		if (this.networkObject.IsServer() && this.spaceHopper.GetDriverPlayerController())
		{
			PlayerSpaceHopperInput playerSpaceHopperInput = this.spaceHopper.GetPlayerSpaceHopperInput();
			if (playerSpaceHopperInput)
			{
				this.SimulateMovement(playerSpaceHopperInput.GetLatestInput());
			}
		}
		base.FixedUpdate_Special();
	}

	private void SimulateMovement(SpaceHopperInput input)
	{
		if (!this.rigidbody || !this.joint)
		{
			return;
		}
		// Kept so a bounce from OnCollisionEnter uses the last known jump button.
		this.previousInput = input;
		Quaternion cameraYawRotation = Quaternion.AngleAxis(input.cameraY, Vector3.up);
		// Full forward input gives 10 units/s along the body's forward; diagonal input of 1 and 1
		// gives about 14.1.
		Vector3 velocity = (input.vertical * base.transform.forward + input.horizontal * base.transform.right) * PlayerSpaceHopperMovement.Speed;
		velocity.y = this.rigidbody.velocity.y;
		RaycastHit raycastHit;
		// The ray reaches 10 units, but a bounce only counts a non-trigger, non-trampoline hit
		// within 1 unit and at least 0.5 s after the last bounce.
		if (Time.time - this.lastBounceTime >= PlayerSpaceHopperMovement.TimeTillNextBounce && Physics.Raycast(base.transform.position, Vector3.down, out raycastHit, 10f, this.collideMask) && !raycastHit.collider.GetComponentElseParent<Trampoline>() && raycastHit.distance <= PlayerSpaceHopperMovement.Distance && !raycastHit.collider.isTrigger)
		{
			this.lastBounceTime = Time.time;
			velocity.y = this.GetBounceValue(input.bJump);
			this.OnBounce(velocity.y);
		}
		this.rigidbody.velocity = velocity;
		this.joint.SetTargetRotationLocal(Quaternion.identity * Quaternion.Inverse(cameraYawRotation), this.startRotation);
	}

	protected override void OnCollisionEnter(Collision collision)
	{
		base.OnCollisionEnter(collision);
		// Contacts with a trampoline never bounce here.
		if (collision.gameObject.GetComponentElseParent<Trampoline>())
		{
			return;
		}
		if (!this.spaceHopper)
		{
			return;
		}
		if (!this.spaceHopper.GetDriverPlayerController())
		{
			return;
		}
		if (Time.time - this.lastBounceTime < PlayerSpaceHopperMovement.TimeTillNextBounce)
		{
			return;
		}
		// The impulse is not normalized, so this needs an upward impulse of at least 0.8 and not
		// just an upward direction.
		if (Vector3.Dot(collision.impulse, Vector3.up) < 0.8f)
		{
			return;
		}
		this.lastBounceTime = Time.time;
		Vector3 velocity = this.rigidbody.velocity;
		velocity.y = this.GetBounceValue(this.previousInput.bJump);
		this.rigidbody.velocity = velocity;
		this.OnBounce(velocity.y);
	}

	private void OnBounce(float up)
	{
		if (!this.spaceHopperSound)
		{
			return;
		}
		// With jump held the bounce is at least 100, so jump bounces always play the big sound.
		this.spaceHopperSound.Bounce(up >= 100f);
	}

	private float GetBounceValue(bool bBounceHigher)
	{
		// The minimum is 50, or 100 with jump held. It is otherwise 9 times the inherited previous
		// vertical speed; a fall at 8 gives 72, and with jump held that becomes 100.
		float minBounce = PlayerSpaceHopperMovement.MinBounce * (bBounceHigher ? 2f : 1f);
		float bounce = Mathf.Abs(this.previousVelocity.y * PlayerSpaceHopperMovement.ReduceBounce);
		if (bounce < minBounce)
		{
			bounce = minBounce;
		}
		return bounce;
	}

	private void SetTargetRotation(bool bTarget)
	{
		if (bTarget)
		{
			// While driven, both angular drives use the 20000 spring with no damping and no force
			// cap.
			JointDrive drive = default(JointDrive);
			drive.positionSpring = PlayerSpaceHopperMovement.OnSpringStrength;
			drive.positionDamper = PlayerSpaceHopperMovement.SpringDamp;
			drive.maximumForce = float.PositiveInfinity;
			this.joint.angularXDrive = drive;
			this.joint.angularYZDrive = drive;
			return;
		}
		// With no driver, the X drive is off and only YZ keeps the weaker 10000 spring.
		this.joint.angularXDrive = default(JointDrive);
		this.joint.angularYZDrive = new JointDrive
		{
			positionSpring = PlayerSpaceHopperMovement.OffSpringStrength,
			positionDamper = PlayerSpaceHopperMovement.SpringDamp,
			maximumForce = float.PositiveInfinity
		};
	}

	protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		base.OnVehicleEnabledChanged(bVehicleEnabled);
		if (this.rigidbody)
		{
			if (bVehicleEnabled)
			{
				// Continuous detection while in use helps the fast bounces avoid passing through
				// colliders.
				this.rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
				return;
			}
			this.rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
		}
	}

	private const float OffSpringStrength = 10000f;

	private const float OnSpringStrength = 20000f;

	private const float SpringDamp = 0f;

	private const float MinBounce = 50f;

	private const float ReduceBounce = 9f;

	private const float TimeTillNextBounce = 0.5f;

	private const float Speed = 10f;

	private const float Distance = 1f;

	private PlayerSpaceHopper spaceHopper;

	private PlayerSpaceHopperSound spaceHopperSound;

	private ConfigurableJoint joint;

	private Quaternion startRotation;

	private LayerMask collideMask;

	private float lastBounceTime;

	private SpaceHopperInput previousInput;
}
