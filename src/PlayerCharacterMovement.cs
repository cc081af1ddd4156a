/*
 * Drives a networked ragdoll player's movement: ground detection, input-driven hip velocity,
 * jumping, platform carry, look targets, animation blend values and drowning. FixedUpdate derives
 * a position-based velocity wherever a network object exists. Only the server runs the ground,
 * input, platform, rotation, animation and water steps, in that order, and then clamps hip speed.
 * DetectGround and CheckJump cache ground state (grounded flag, standing collider, surface normal
 * and steepness), which movement, jump and platform code read later in the same step. Water
 * callbacks store the volume on the server and send RPCs whose handlers set the flags combined by
 * IsInWater.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class PlayerCharacterMovement : MonoBehaviour, IWaterInteract, IExplode
{
	/// <summary>
	/// Cap on hip speed in units per second, applied last in each server physics step; for example,
	/// a velocity of 60 is scaled down to 50 in the same direction.
	/// </summary>
	protected const float MaxVelocity = 50f;
	
	/// <summary>
	/// These speeds scale raw input in GetMovement and also turn velocities back into animation
	/// blend values, so full forward input gives 8 and a local forward speed of 4 blends at 0.5.
	/// </summary>
	protected const float ForwardMovementSpeed = 8f;
	protected const float BackwardMovementSpeed = 7f;
	protected const float SideMovementSpeed = 5f;
	protected const float JumpForce = 200f;

	protected const float GroundRadiusCollider = 0.2f;

	/// <summary>
	/// Compared with the collision force, which is relative speed times the absolute cosine between
	/// contact normal and hit direction; a head-on hit at 25 gives 25 and knocks out, but the same
	/// hit at 60 degrees gives 12.5 and only plays an impact sound.
	/// </summary>
	protected const float MinForceForKnockout = 20f;
	protected const float MinForceForImpact = 6f;
	protected const float MinForceForJumpLandImpact = 7.5f;

	/// <summary>
	/// Steepness works out as the squared sine of the slope angle, so 0.45 is roughly a 42 degree
	/// slope and 0.3 roughly 33 degrees.
	/// </summary>
	protected const float SurfaceSlide = 30f;
	protected const float SurfaceMaxSteepness = 0.45f;

	/// <summary>
	/// Compared against the squared magnitude of scaled input in SimulateMovement, but against the
	/// plain magnitude of local velocity in SimulateAnimation.
	/// </summary>
	protected const float MovementThreshhold = 0.1f;

	protected const float TimeAfterRagdollJump = 1f;	

	protected const float SurfaceSlideSteepness = 0.3f;	

	/// <summary>
	/// Seconds the head must stay at least one unit below the water anchor before the character is
	/// killed.
	/// </summary>
	protected const float DrowningTime = 3f;

	protected const float FloatSpeed = 2f;

	/// <summary>
	/// Minimum seconds between DetectGround runs, which limits ground raycasts to about twenty per
	/// second.
	/// </summary>
	protected const float DetectGroundCheck = 0.05f;

	/// <summary>
	/// RPC ids are filled in by RegisterRPCs and passed to SendRPC by the water and teleport
	/// methods.
	/// </summary>
	private byte RPC_CLIENT_SET_ROTATION;
	private byte RPC_CLIENT_IS_IN_WATER;
	private byte RPC_CLIENT_IS_IN_WATER_MASK;

	public delegate void OnInWaterChangedDelegate(bool bInWater);
	/// <summary>
	/// Raised only when the combined IsInWater result flips after an RPC updates either flag.
	/// </summary>
	public OnInWaterChangedDelegate onInWaterChanged;

	public delegate void OnPostMovement(PlayerCharacterMovement movement, Rigidbody rigidbody);
	/// <summary>
	/// Invoked after each SimulateMovement call, which happens only while the ragdoll is active.
	/// </summary>
	public OnPostMovement onPostMovement;

	public delegate void OnJumpDelegate(PlayerCharacterMovement movement, Rigidbody rigidbody);
	public OnJumpDelegate onJumpCallback;

	/// <summary>
	/// The body every movement velocity, jump impulse and teleport is applied to, taken from
	/// PlayerBody in Awake.
	/// </summary>
	protected Rigidbody hipRigidbody;

	private PlayerCharacter playerCharacter;
	private PlayerBody playerBody;
	private InputBufferMonoBehaviour<PlayerInput> playerInput;
	private PlayerCharacterAnimController playerCharacterAnimController;
	private PlayerCharacterSound playerCharacterSound;
	private RagdollController ragdollController;

	private RagdollHandJoint leftHandJoint;
	private RagdollHandJoint rightHandJoint;

	private RagdollPart head;

	private RagdollPart[] parts;
	
	/// <summary>
	/// OverlapSphereNonAlloc fills at most 30 entries, so any colliders beyond that around the feet
	/// are not considered.
	/// </summary>
	private Collider[] groundCheckBuffer = new Collider[30];

	// Calculated velocity
	private Vector3 previousPosition;
	/// <summary>
	/// Finite difference of hip position over the fixed step; a 0.2 unit move in a 0.02 s step
	/// gives 10 units per second.
	/// </summary>
	private Vector3 calculatedVelocity;
	
	protected HawkNetworkObject networkObject;

	protected float currentYRotationLerp;
	/// <summary>
	/// Look targets written by SetRotation and passed to the animation controller no more than once
	/// every 0.1 s.
	/// </summary>
	protected float targetHipY;
	protected float targetChestX;

	// Cached when raycasting for ground
	protected float detectGroundTime;
	/// <summary>
	/// Set only when a grounded change asks for a delay (landing or jumping); DetectGround skips
	/// 0.5 s after it, and platform removal measures two seconds from it.
	/// </summary>
	protected float timeOffGround;

	/// <summary>
	/// The first collider under the feet that is not part of this character, not held while
	/// ragdolling and not water.
	/// </summary>
	protected Collider standingOnCollider;

	protected bool bIsGrounded;
	protected bool bCanJump;

	/// <summary>
	/// Lets SimulatePlatformPhysics add platform motion to input velocity instead of replacing the
	/// velocity.
	/// </summary>
	protected bool bPlayerMoved;

	protected Vector3 surfaceNormal;
	protected float surfaceSteepness;
	protected Vector3 surfaceSteepDirection;

	protected Platform activePlatform;

	/// <summary>
	/// Last movement input, added to the velocity-based blend in SimulateAnimation and zeroed there
	/// while airborne.
	/// </summary>
	protected PlayerInput lastInput;

	protected CharacterCustomize characterCustomize;

	private LayerMask groundMask;

	private Water water;
	private WaterMask waterMask;

	private bool bDrowning;

	private bool bInWater;
	private bool bInWaterMask;

	private float timeDrowning;

	private float lastSetRotationTime;
	private float enabledTime;

	private RagdollUpperLeg[] upperLegs;

	/// <summary>
	/// slopeMask ignores the Ragdoll layer for the ground ray; hits on noneSlopedMask layers count
	/// as ground but their normal is replaced with straight up.
	/// </summary>
	private LayerMask slopeMask;
	private LayerMask noneSlopedMask;

	/// <summary>
	/// Kinematic anchor the drowned body is welded to; created on demand by SimulateDrowning and
	/// destroyed with this component.
	/// </summary>
	private Rigidbody fakeDeathBody;

	private float rotationSimTime;

	private void Awake()
	{
		playerCharacter = GetComponent<PlayerCharacter>();
		// Network start and RPC registration are deferred through PlayerCharacter callbacks,
		// because the network object does not exist yet during Awake.
		playerCharacter.networkStart.AddCallback(NetworkStart);
		playerCharacter.registerRPCs.AddCallback(RegisterRPCs);

		playerInput = GetComponent<InputBufferMonoBehaviour<PlayerInput>>();
		ragdollController = GetComponent<RagdollController>();
		characterCustomize = GetComponent<CharacterCustomize>();

		upperLegs = GetComponentsInChildren<RagdollUpperLeg>();

		if (ragdollController)
		{
			ragdollController.onServerKnockout += OnKnockout;
			ragdollController.onServerWakeup += OnWakeup;
		}

		playerBody = GetComponentInChildren<PlayerBody>();

		if (playerBody)
		{
			leftHandJoint = playerBody.GetLeftHand();
			rightHandJoint = playerBody.GetRightHand();

			hipRigidbody = playerBody.GetRigidbody();
		}

		if (hipRigidbody)
		{
			targetHipY = hipRigidbody.transform.rotation.eulerAngles.y;
			targetChestX = 0.0f;
		}

		// Complement of the Audio layer bit, so the feet overlap tests every other layer.
		groundMask = ~(1 << LayerMask.NameToLayer("Audio"));

		slopeMask = ~LayerMask.GetMask("Ragdoll");

		noneSlopedMask = LayerMask.GetMask("OnlyRagdoll", "DynamicObject");

		parts = GetComponentsInChildren<RagdollPart>();
	}
	
	/// <summary>
	/// Stores the ids returned for each handler so later SendRPC calls can target them.
	/// </summary>
	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_SET_ROTATION = networkObject.RegisterRPC(ClientSetRotation);
		RPC_CLIENT_IS_IN_WATER = networkObject.RegisterRPC(ClientIsInWater);
		RPC_CLIENT_IS_IN_WATER_MASK = networkObject.RegisterRPC(ClientIsInWaterMask);
	}

	private void Start()
	{
		if (playerCharacter)
		{
			playerCharacterSound = playerCharacter.GetPlayerCharacterSound();

			if (leftHandJoint && rightHandJoint && playerCharacterSound)
			{
				// Grab sounds are hooked here because the sound component is fetched from
				// PlayerCharacter in Start.
				leftHandJoint.onGrabbed += (x) =>
				{
					playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.LGrab, true);
				};

				rightHandJoint.onGrabbed += (x) =>
				{
					playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.RGrab, true);
				};
			}

			playerCharacterAnimController = playerCharacter.GetPlayerCharacterAnimController();
		}
		else
		{
			Debug.LogError($"{typeof(PlayerCharacterMovement)}: Doesn't have a {typeof(PlayerCharacter)} component");
		}

		if (playerBody)
		{
			head = playerBody.GetHead();
		}
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		// Reads the network object from PlayerCharacter; until this runs FixedUpdate returns at
		// once.
		this.networkObject = this.playerCharacter.networkObject;
	}

	private void OnEnable()
	{
		// Refreshes the standing collider on enable, and enabledTime then blocks jumps for the
		// next 0.5 s.
		CheckJump();

		enabledTime = Time.time;
	}

	private void OnDestroy()
	{
		if (fakeDeathBody)
		{
			Destroy(fakeDeathBody.gameObject);
		}

		// Unregisters from any platform so it no longer holds this character.
		SetActivePlatform(null);
	}

	private void FixedUpdate()
	{
		if (networkObject == null || !playerCharacter)
		{
			return;
		}

		// Runs on every peer with a network object, so GetVelocity is meaningful on clients as
		// well.
		CalculateVelocity();
		
		if (networkObject.IsServer())
		{
			// Ground is refreshed before input so movement, jump and platform logic see this
			// step's surface.
			DetectGround();

			if (playerInput)
			{
				SimulateInput(playerInput.GetLatestInput());
			}

			SimulatePlatformPhysics();
			SimulateRotation();
			SimulateAnimation();
			SimulateWater();
			
			hipRigidbody.velocity = Vector3.ClampMagnitude(hipRigidbody.velocity, MaxVelocity);
        }
	}

	private void CalculateVelocity()
	{
		Vector3 position = hipRigidbody.transform.position;

		calculatedVelocity = (position - previousPosition) / Time.fixedDeltaTime;
		previousPosition = position;
	}

	private void CheckJump()
	{
		// Any collider that survives the filters below counts as something to jump off.
		int count = Physics.OverlapSphereNonAlloc(GetCenterFeetPosition(), GroundRadiusCollider, groundCheckBuffer, groundMask, QueryTriggerInteraction.Ignore);
		Collider hitCollider = null;

		for (int i = 0; i < count; ++i)
		{
			Collider collider = groundCheckBuffer[i];

			// Don't take our own hip rigidbody colliders into account
			bool bChildOfOurselves = collider.transform.IsChildOf(hipRigidbody.transform) || hipRigidbody.transform == collider.transform; 

			if (bChildOfOurselves)
			{
				continue;
			}

			// Also ignore any objects that are attached to the hands grabbing objects
			if (leftHandJoint && leftHandJoint.GetGrabbingObject() && ragdollController.IsActiveRagdoll())
			{
				bChildOfOurselves = leftHandJoint.IsGrabbingObject(collider.gameObject);
			}

			if (!bChildOfOurselves)
			{
				if (leftHandJoint && rightHandJoint.GetGrabbingObject() && ragdollController.IsActiveRagdoll())
				{
					bChildOfOurselves = rightHandJoint.IsGrabbingObject(collider.gameObject);
				}

				if (!bChildOfOurselves)
				{
					bChildOfOurselves = collider.GetComponentElseParent<Water>();

					if (!bChildOfOurselves)
					{
						hitCollider = collider;

						break;
					}
				}
			}
		}

		// The platform is updated only when the collider changes to a non-null one, and it passes
		// false so the collider just stored is not cleared again.
		if (standingOnCollider != hitCollider)
		{
			SetStandingOnCollider(hitCollider);

			if (standingOnCollider)
			{
				Platform activePlatform = standingOnCollider.GetComponentElseParent<Platform>();
				SetActivePlatform(activePlatform, false);
			}
		}

		// Unity's object-to-bool conversion makes this true only when a collider was found.
		bCanJump = hitCollider;
	}

	private void DetectGround()
	{
		// Throttle: returns when less than 0.05 s have passed since the last run.
		if (Time.time - detectGroundTime <= DetectGroundCheck)
		{
			return;
		}

		detectGroundTime = Time.time;

		// After a jump or landing records timeOffGround, ground checks pause 0.5 s so the
		// character is not re-grounded while still touching the floor.
		if (Time.time - timeOffGround < 0.5f)
		{
			return;
		}

		if (!hipRigidbody || !ragdollController)
		{
			return;
		}

		RaycastHit hit;

		// The ray starts 0.1 above the feet and reaches 1.2, so ground counts up to 1.1 units
		// below the feet.
		if (Physics.Raycast(GetCenterFeetPosition() + (Vector3.up * 0.1f), Vector3.down, out hit, 1.2f, slopeMask, QueryTriggerInteraction.Ignore))
		{
			// Tests the hit object's layer bit against noneSlopedMask.
			if (((1 << hit.collider.gameObject.layer) & noneSlopedMask) == 0)
			{
				surfaceNormal = hit.normal;
			}
			else
			{
				surfaceNormal = Vector3.up;
			}

			SetIsGrounded(true);
		}
		else
		{
			if (bIsGrounded)
			{
				// Passing false leaves timeOffGround untouched, so simply walking off an edge does
				// not pause ground detection.
				SetIsGrounded(false, false);
			}

			surfaceNormal = Vector3.up;
		}

		// For a normal tilted by angle t, the cross products give a downhill vector of length sin
		// t and steepness sin squared t: 30 degrees gives 0.25, 45 degrees gives 0.5, and a flat
		// normal gives a zero vector and zero steepness.
		Vector3 rightDir = Vector3.Cross(surfaceNormal, Vector3.up);

		surfaceSteepDirection = Vector3.Cross(surfaceNormal, rightDir);
		surfaceSteepness = Mathf.Abs(Vector3.Dot(surfaceSteepDirection, Vector3.up));

		if (surfaceSteepness <= 0.01f)
		{
			surfaceSteepness = 0;
		}

		if (surfaceSteepness < SurfaceMaxSteepness)
		{
			// Hip orientation follows the surface only on walkable slopes.
			playerCharacterAnimController.OrienateHipFromNormal(surfaceNormal);
		}

		for (int i = 0; i < upperLegs.Length; i++)
		{
			if (bIsGrounded)
			{
				// Legs hold their animated pose while grounded and go limp in the air.
				upperLegs[i].GiveAnimStrength();
			}
			else
			{
				upperLegs[i].GiveAnimFloppy();
			}
		}

		CheckJump();
	}
	
	protected virtual void SimulateWater()
	{
		if (!IsInWater() || !head || !playerCharacter || !characterCustomize)
		{
			return;
		}

		// Expects water to be set by OnEnteredWater whenever IsInWater is true.
		WaterDataScriptableObject data = water.GetWaterDataScriptableObject();

		if (data.IsOverrideCharacterColor())
		{
			characterCustomize.SetCharacterColor(data.GetOverrideCharacterColor());
		}

		Transform waterAnchor = water.GetWaterAnchorTransform();

		if (!playerCharacter.IsDead())
		{
			// The drowning timer starts when the head is at least one unit below the anchor and
			// resets as soon as it rises above that.
			if (waterAnchor.position.y - head.transform.position.y >= 1.0f)
			{
				if (!bDrowning)
				{
					bDrowning = true;
					timeDrowning = Time.time;
				}
			}
			else
			{
				bDrowning = false;
			}

			if (bDrowning && Time.time - timeDrowning >= DrowningTime)
			{
				// The value passed to Kill is half the depth of the hip below the anchor plus 2; a
				// hip 5 units down passes 4.5.
				float yVelocity = (waterAnchor.position.y - hipRigidbody.transform.position.y) / 2.0f;
				playerCharacter.Kill(yVelocity + 2);

				StartCoroutine(SimulateDrowning(waterAnchor));
			}
		}
	}

	/// <summary>
	/// Welds the hip to a kinematic body with an unbreakable joint, moves it straight up to the
	/// anchor height at 2 units per second, then bobs it forever by 0.1 units.
	/// </summary>
	private System.Collections.IEnumerator SimulateDrowning(Transform waterAnchor)
	{
		if (!hipRigidbody)
		{
			yield break;
		}

		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

		float distance = Mathf.Abs(waterAnchor.position.y - hipRigidbody.position.y);
		float timeToSurface = distance / 2.0f;

		float lerp = 0;
		float time = Time.fixedTime;

		if (fakeDeathBody == null)
		{
			GameObject go = new GameObject("FakeDeathBody");
			go.transform.position = hipRigidbody.position;

			fakeDeathBody = go.gameObject.AddComponent<Rigidbody>();
			fakeDeathBody.isKinematic = true;
		}

		fakeDeathBody.position = hipRigidbody.position;

		// Each call adds another FixedJoint to the same anchor body.
		FixedJoint joint = fakeDeathBody.gameObject.AddComponent<FixedJoint>();
		joint.connectedBody = hipRigidbody;
		joint.breakForce = Mathf.Infinity;
		joint.breakTorque = Mathf.Infinity;

		Vector3 startPos = fakeDeathBody.position;
		Vector3 endPos = startPos;
		endPos.y = waterAnchor.position.y;

		while (lerp <= 1.0f)
		{
			yield return fixedUpdate;

			// Vector3.Lerp clamps values above 1, so the final step lands exactly on endPos; a
			// zero distance makes lerp infinite, and the loop then exits after one step.
			lerp = (Time.fixedTime - time) / timeToSurface;

			Vector3 newPosition = Vector3.Lerp(startPos, endPos, lerp);

			if (fakeDeathBody)
			{
				fakeDeathBody.MovePosition(newPosition);
			}
		}

		time = 0;

		while (true)
		{
			yield return fixedUpdate;

			// Sine phase advances 5 radians per second, giving a bob period of about 1.26 s.
			time += Time.fixedDeltaTime * 5.0f;

			Vector3 newPosition = endPos;
			newPosition.y += Mathf.Sin(time) * 0.1f;
			
			if (fakeDeathBody)
			{
				fakeDeathBody.MovePosition(newPosition);
			}
		}
	}

	protected virtual void SimulateInput(PlayerInput input)
	{
		// Movement runs only while the ragdoll is active, but buttons are processed in every state
		// so ragdoll and wake-up input still work.
		if (ragdollController && ragdollController.IsActiveRagdoll())
		{
			SimulateMovement(input);

			if (onPostMovement != null)
				onPostMovement(this, hipRigidbody);
		}

		SimulateButtons(input.bLeftArmGrab, input.bRightArmGrab, input.bRagdoll, input.bJump);
	}

	protected virtual void SimulateMovement(PlayerInput input)
	{
		lastInput = input;

		Vector2 movement = GetMovement(input.horizontal, input.vertical);

		// For 0.2 s after a forced rotation, camera rotation from input is ignored so it cannot
		// overwrite the forced heading.
		bool bCameraLocked = Time.time - lastSetRotationTime < 0.2f && input.bCameraInit;

		if (input.bGameplayCameraExists && !bCameraLocked)
		{
			SetRotation(input.yRotationAngle, input.xRotationAngle);
		}

		bool bMaxSteepness = surfaceSteepness >= SurfaceMaxSteepness;

		// Compares the squared scaled input; a horizontal input of 0.05 scales to 0.25, squares to
		// 0.0625, and is ignored.
		bPlayerMoved = movement.sqrMagnitude > MovementThreshhold;

		if (bPlayerMoved)
		{
			Vector3 newLinearVelocity = Vector3.zero;

			if (!bMaxSteepness)
			{
				newLinearVelocity += (hipRigidbody.transform.forward * movement.y);
				newLinearVelocity += (hipRigidbody.transform.right * movement.x);
			}

			// On a 45 degree slope, input is dropped and the downhill push is the downhill vector
			// times 0.5 times 30, giving 7.5 horizontally.
			if (((bIsGrounded && movement.magnitude <= 0) || bMaxSteepness) && surfaceSteepness >= SurfaceSlideSteepness)
			{
				newLinearVelocity += surfaceSteepDirection * surfaceSteepness * SurfaceSlide;
			}

			// Vertical velocity is kept so gravity and jumps are not overwritten; velocity is left
			// untouched when there is no input.
			newLinearVelocity.y = hipRigidbody.velocity.y;

			hipRigidbody.velocity = newLinearVelocity;
		}

		SimulateJump(input.bJump);
	}

	public virtual void SetRotation(float hipRotation, float chestRotation)
	{
		targetHipY = hipRotation;
		targetChestX = chestRotation;
	}

	protected virtual void SimulatePlatformPhysics()
	{
		if (!ragdollController)
		{
			return;
		}

		// Force remove platform when player is no longer grounded
		if (!bIsGrounded)
		{
			// Force remove active platform after a few seconds
			if ((Time.time - timeOffGround) >= 2.0f || activePlatform is ConveyorBeltPlatform)
			{
				SetActivePlatform(null);
			}
		}

		if (activePlatform && activePlatform.IsActive())
		{
			Vector3 newVelocity = activePlatform.GetVelocity();
			newVelocity.y = 0;

			if (hipRigidbody)
			{
				// While walking, platform motion is added to input velocity; otherwise it replaces
				// horizontal velocity, on every ragdoll part for conveyors but only on the hip for
				// other platforms.
				if (bPlayerMoved && ragdollController.IsActiveRagdoll())
				{
					hipRigidbody.velocity += newVelocity;
				}
				else
				{
					if (activePlatform is ConveyorBeltPlatform)
					{
						foreach (var part in parts)
						{
							Rigidbody rb = part.GetRigidbody();

							newVelocity.y = rb.velocity.y;

							rb.velocity = newVelocity;
						}
					}
					else
					{
						newVelocity.y = hipRigidbody.velocity.y;

						hipRigidbody.velocity = newVelocity;
					}
				}
			}
		}
	}

	protected virtual void SimulateAnimation()
	{
		if (!hipRigidbody)
		{
			return;
		}

		Vector3 newVelocity = hipRigidbody.velocity;

		if (activePlatform)
		{
			// Platform velocity is removed first, so riding a platform does not play a walk cycle.
			newVelocity -= activePlatform.GetVelocity();
		}

		Vector3 localSpaceVelocity = hipRigidbody.transform.InverseTransformVector(newVelocity);

		float velocityHorizontal = 0.0f;
		float velocityVertical = 0.0f;

		if (localSpaceVelocity.magnitude >= MovementThreshhold)
		{
			velocityHorizontal = localSpaceVelocity.x / SideMovementSpeed;
			// Example: a local velocity of (2.5, 0, -3.5) gives blend values of 0.5 and -0.5.
			velocityVertical = localSpaceVelocity.z / (localSpaceVelocity.z > 0 ? ForwardMovementSpeed : BackwardMovementSpeed);
		}

		if (!IsGrounded())
		{
			lastInput.horizontal = 0;
			lastInput.vertical = 0;
			velocityHorizontal = 0;
			velocityVertical = 0;
		}

		if (playerCharacterAnimController)
		{
			// Any registered lock handle forces zero movement blend.
			if (ragdollController.IsActiveRagdoll() && lockMovementAnimationHandles.Count == 0)
			{
				playerCharacterAnimController.UpdateDefaultAnimation(velocityHorizontal + lastInput.horizontal, velocityVertical + lastInput.vertical, leftHandJoint, rightHandJoint);
			}
			else
			{
				playerCharacterAnimController.UpdateDefaultAnimation(0, 0, leftHandJoint, rightHandJoint);
			}
		}
	}

	public virtual void SimulateButtons(bool bLeftArmGrab, bool bRightArmGrab, bool bRagdoll, bool bJump)
	{
		if (leftHandJoint && rightHandJoint)
		{
			leftHandJoint.SetPointing(bLeftArmGrab);
			rightHandJoint.SetPointing(bRightArmGrab);
		}

		if (ragdollController)
		{
			// Ragdoll input takes priority, and jump input wakes the ragdoll only when ragdoll
			// input is not held.
			if (bRagdoll)
			{
				ragdollController.Ragdoll();
			}
			else if (bJump)
			{
				ragdollController.Wakeup(false);
			}
		}
	}

	protected virtual void SimulateJump(bool bJump)
	{
		// Wait time after ragdoll before we can jump again
		if (ragdollController != null && ragdollController.IsActiveRagdoll() && (Time.time - ragdollController.GetTimeSinceWakeup()) <= TimeAfterRagdollJump)
		{
			return;
		}

		// Wait for a while after enabling the script (since when we have sync movement enabled we always calculate inputs for jumping)
		if (Time.time - enabledTime < 0.5f)
		{
			return;
		}

		if (bJump && bCanJump && bIsGrounded && standingOnCollider)
		{
			// A component on the standing collider or its parents can veto the jump.
			IPlayerCharacterPreJump preJump = standingOnCollider.GetComponentElseParent<IPlayerCharacterPreJump>();

			if (preJump != null)
			{
				if (preJump.IsPlayerAllowedToJump(playerCharacter, standingOnCollider) == false)
				{
					return;
				}
			}

			Vector3 velocity = hipRigidbody.velocity;
			velocity.y = 0.0f;

			// Vertical velocity is cleared on the body before the 200 impulse, so jumps reach the
			// same height whether the character was rising or falling.
			playerBody.SetRagdollVelocity(velocity);

			hipRigidbody.AddForce(Vector3.up * JumpForce, ForceMode.Impulse);

			// Recording timeOffGround here stops DetectGround from re-grounding the character for
			// 0.5 s.
			SetIsGrounded(false, true);

			if (playerCharacterSound)
			{
				playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.Jump, true);
			}

			if (onJumpCallback != null)
				onJumpCallback(this, hipRigidbody);
		}
	}

	private void SimulateRotation()
	{
		float currentTime = Time.time;

		if ((currentTime - rotationSimTime) >= 0.1f)
		{
			rotationSimTime = currentTime;

			if (playerCharacterAnimController != null)
			{
				playerCharacterAnimController.SetHipLookAngle(targetHipY);
				playerCharacterAnimController.SetChestLookAngle(targetChestX);
			}
		}
	}


	/// <summary>
	/// Because the list allows duplicates and Remove drops one matching entry, every Add needs a
	/// matching Remove for animation to resume.
	/// </summary>
	private List<object> lockMovementAnimationHandles = new List<object>();
	public void AddStopMovementAnimation(object handle)
	{
		lockMovementAnimationHandles.Add(handle);
	}

	public void RemoveStopMovementAnimation(object handle)
	{
		lockMovementAnimationHandles.Remove(handle);
	}

	private void OnKnockout()
	{
		// Knockout releases anything held and blocks grabbing until OnWakeup allows it again.
		if (leftHandJoint)
		{
			leftHandJoint.SetIsAllowedToGrab(false);
			leftHandJoint.ForceUngrab();
		}

		if (rightHandJoint)
		{
			rightHandJoint.SetIsAllowedToGrab(false);
			rightHandJoint.ForceUngrab();
		}
	}

	private void OnWakeup()
	{
		if (leftHandJoint)
		{
			leftHandJoint.SetIsAllowedToGrab(true);
		}

		if (rightHandJoint)
		{
			rightHandJoint.SetIsAllowedToGrab(true);
		}
	}

	protected virtual void OnInWaterChanged(bool bInWater)
	{
		if (onInWaterChanged != null)
			onInWaterChanged(bInWater);
	}

	public void OnEnteredWater(Water water, Collider collider)
	{
		this.water = water;

		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER, true, RPCRecievers.ClientsInclusive, true);
		}

		// Masked-by-water objects such as our ragdolls should take care of their own splashes/sounds
		if (!waterMask)
		{
			water.PlaySplash(GetCenterFeetPosition(), hipRigidbody.velocity.magnitude);
		}
	}

	public void OnExitedWater(Water water, Collider collider)
	{
		this.water = null;

		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER, true, RPCRecievers.ClientsInclusive, false);
		}
	}

	public void OnEnteredWaterMask(WaterMask waterMask, Collider collider)
	{
		this.waterMask = waterMask;

		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER_MASK, true, RPCRecievers.ClientsInclusive, true);
		}
	}

	public void OnExitedWaterMask(WaterMask waterMask, Collider collider)
	{
		this.waterMask = null;

		if (networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_IS_IN_WATER_MASK, true, RPCRecievers.ClientsInclusive, false);
		}
	}

	public void OnRagdollCollisionEnter(RagdollPart ragdollPart, Collision collision)
	{
		if (networkObject == null || !networkObject.IsServer() || !hipRigidbody)
		{
			return;
		}

		// Collisions with other players are ignored entirely.
		if (collision.transform.GetComponentInParent<PlayerCharacter>())
		{
			return;
		}

		if (collision.contactCount > 0)
		{
			ContactPoint contactPoint = collision.GetContact(0);

			Vector3 relativeVelocity = collision.relativeVelocity;
			Vector3 relativeVelocityDir = relativeVelocity.normalized;

			float normalDot = Mathf.Abs(Vector3.Dot(contactPoint.normal, relativeVelocityDir));

			// When the hit comes mostly from below (cosine above 0.8), the hip's vertical velocity
			// is cleared.
			if (Vector3.Dot(Vector3.up, relativeVelocityDir) > 0.8f)
			{
				Vector3 newVelocity = hipRigidbody.velocity;
				newVelocity.y = 0.0f;

				hipRigidbody.velocity = newVelocity;
			}

			float force = relativeVelocity.magnitude * normalDot;

			if (force >= MinForceForKnockout)
			{
				if (leftHandJoint && rightHandJoint)
				{
					// Don't ragdoll when hitting specific objects
					if (collision.gameObject.GetComponentElseParent<IPlayerCharacterNonKnockout>() == null
						&& !leftHandJoint.IsGrabbingObject(collision.gameObject)
						&& !rightHandJoint.IsGrabbingObject(collision.gameObject))
					{
						ragdollController.Knockout();
					}
				}
			}

			// Parts with no RagdollUpperLeg on themselves or a parent play impact sounds; parts
			// whose RagdollUpperLeg is only on a parent play the landing sound and refresh the
			// jump check.
			if (!ragdollPart.GetComponentElseParent<RagdollUpperLeg>())
			{
				if (force >= MinForceForImpact)
				{
					if (playerCharacterSound)
					{
						playerCharacterSound.PlayImpact(force);
					}
				}
			}
			else
			{
				// Don't play sound if the collision part are our legs
				if (!ragdollPart.GetComponent<RagdollUpperLeg>())
				{
					if (relativeVelocity.y >= MinForceForJumpLandImpact)
					{
						if (playerCharacterSound)
						{
							playerCharacterSound.PlayEvent(PlayerCharacterSound.PlayerSoundEvent.Landed, false);
						}
					}

					CheckJump();
				}
			}
		}
	}

	private void ClientIsInWaterMask(HawkNetReader reader, HawkRPCInfo info)
	{
		// Both handlers compare the combined state before and after the update, so the event fires
		// only on a real change.
		bool previouslyInWater = IsInWater();

		bInWaterMask = reader.ReadBoolean();

		bool bNewInWater = IsInWater();

		if (previouslyInWater != bNewInWater)
		{
			OnInWaterChanged(bNewInWater);
		}
	}

	private void ClientIsInWater(HawkNetReader reader, HawkRPCInfo info)
	{
		bool previouslyInWater = IsInWater();

		bInWater = reader.ReadBoolean();

		bool bNewInWater = IsInWater();

		if (previouslyInWater != bNewInWater)
		{
			OnInWaterChanged(bNewInWater);
		}
	}

	private void ClientSetRotation(HawkNetReader reader, HawkRPCInfo info)
	{
		Quaternion rotation = reader.ReadQuaternion();

		CameraFocusPlayerCharacter cameraFocusPlayerCharacter = GetComponent<CameraFocusPlayerCharacter>();

		if (cameraFocusPlayerCharacter)
		{
			// Only the yaw of the received rotation is applied to the camera focus.
			cameraFocusPlayerCharacter.SetRotationAxis(Vector3.up * rotation.eulerAngles.y);
		}
	}

	private void SetIsGrounded(bool bIsGrounded, bool bDelayGroundedCheck = true)
	{
		// Setting the same grounded value does nothing, so timeOffGround is recorded only on real
		// transitions.
		if (bIsGrounded == this.bIsGrounded)
		{
			return;
		}

		if (bDelayGroundedCheck)
		{
			timeOffGround = Time.time;
		}

		this.bIsGrounded = bIsGrounded;
	}

	public void SetCollisionDetection(CollisionDetectionMode detectionMode)
	{
		if (parts != null)
		{
			foreach (var part in parts)
			{
				if (part)
				{
					Rigidbody rigidbody = part.GetRigidbody();

					if (rigidbody)
					{
						rigidbody.collisionDetectionMode = detectionMode;
					}
				}
			}
		}
	}

	public bool IsInWater()
	{
		// A water mask overrides water, so standing in a masked area counts as dry.
		return bInWater && !bInWaterMask;
	}

	/// <summary>
	/// Get the current computed velocity of the character
	/// </summary>
	public Vector3 GetVelocity()
	{
		return calculatedVelocity;
	}

	public bool IsVelocityApproximatelyZero()
	{
		// Uses the rigidbody's own velocity, not the position-derived one.
		return hipRigidbody.velocity.magnitude <= 0.01f;
	}

	public Vector3 GetCenterFeetPosition()
	{
		return playerBody.GetCenterFeetPosition();
	}

	public void SetPlayerPosition(Vector3 position)
	{
		if (playerBody)
		{
			playerBody.ForceLetGoEverything();
		}

		if (hipRigidbody)
		{
			Vector3 center = playerBody.GetCenterFeetPosition();
			// Keeps the hip's offset from the feet, so the feet land on the target: with the hip 1
			// unit above the feet, a target of the origin puts the hip at (0, 1, 0).
			Vector3 offset = hipRigidbody.transform.position - center;

			hipRigidbody.transform.position = position + offset;
			hipRigidbody.position = position + offset;

			SetActivePlatform(null);
		}
	}

	public void SetPlayerRotation(Quaternion rotation)
	{
		if (playerBody)
		{
			playerBody.ForceLetGoEverything();
		}

		if (hipRigidbody)
		{
			// Starts the 0.2 s window in which camera rotation from input is ignored.
			lastSetRotationTime = Time.time;

			hipRigidbody.transform.rotation = rotation;
			hipRigidbody.rotation = rotation;

			// Send rotation RPC, since we need to force rotation camera to look alignment
			if (networkObject != null && networkObject.IsServer())
			{
				networkObject.SendRPC(RPC_CLIENT_SET_ROTATION, RPCRecievers.Clients, rotation);
			}
		}
	}

	public void SetPlayerPositionAndRotation(Vector3 position, Quaternion rotation, bool bResetVelocity = true)
	{
		if (playerBody)
		{
			playerBody.ForceLetGoEverything();

			if (bResetVelocity)
			{
				playerBody.SetRagdollVelocity(Vector3.zero);
			}
		}

		if (hipRigidbody)
		{
			if (bResetVelocity)
			{
				// Sleep puts the hip body to sleep, and detectGroundTime delays the next ground
				// check by 0.05 s.
				hipRigidbody.Sleep();
			}

			SetActivePlatform(null);

			detectGroundTime = Time.time;
			lastSetRotationTime = Time.time;

			// hipRigidbody.transform.localPosition is an offset to feet position
			Vector3 center = playerBody.GetCenterFeetPosition();

			// note: not calculated with clothing manager, but should be close enough
			Vector3 offset = hipRigidbody.transform.position - center;

			hipRigidbody.position = position + offset;
			hipRigidbody.rotation = rotation;
			hipRigidbody.transform.SetPositionAndRotation(position + offset, rotation);

			// Send rotation RPC, since we need to force rotation camera to look alignment
			if (networkObject != null && networkObject.IsServer())
			{
				networkObject.SendRPC(RPC_CLIENT_SET_ROTATION, RPCRecievers.Clients, rotation);
			}
		}

		// Pushes the moved transforms into the physics scene so queries in the same step see the
		// new pose.
		Physics.SyncTransforms();
	}

	public void AddForceToBody(Vector3 force, ForceMode forceMode)
	{
		if (hipRigidbody)
		{
			hipRigidbody.AddForce(force, forceMode);
		}
	}

	public Rigidbody GetHipRigidbody()
	{
		return hipRigidbody;
	}

	public bool IsGrounded()
	{
		return bIsGrounded;
	}

	public bool CanJump()
	{
		return bCanJump;
	}

	public PlayerBody GetPlayerBody()
	{
		return playerBody;
	}

	// IExplode
	public void Explode(ExplodeData data)
	{
		if (ragdollController)
		{
			ragdollController.Knockout();
		}
	}

	protected Vector2 GetMovement(float horizontal, float vertical)
	{
		// Input (1, -1) becomes (5, -7): sideways input is scaled by 5, forward by 8 and backward
		// by 7.
		return new Vector2(SideMovementSpeed * horizontal, vertical * (vertical > 0 ? ForwardMovementSpeed : BackwardMovementSpeed));
	}

	private void SetActivePlatform(Platform platform, bool bUpdateStandingOnCollider = true)
	{
		// A null platform clears registration and, unless told otherwise, the standing collider;
		// setting the same platform again does nothing.
		if (!platform)
		{
			if (activePlatform)
			{
				activePlatform.RemoveOnObject(this);
			}

			activePlatform = null;

			if (bUpdateStandingOnCollider)
			{
				SetStandingOnCollider(null);
			}
		}
		else if (activePlatform != platform)
		{
			if (activePlatform)
			{
				activePlatform.RemoveOnObject(this);
			}

			activePlatform = platform;

			if (activePlatform)
			{
				activePlatform.AddOnObject(this);
			}
		}
	}
	
	private void SetStandingOnCollider(Collider collider)
	{
		standingOnCollider = collider;
	}
	
	public GameObject GetGameObject()
	{
		return gameObject;
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.magenta;

		// Skips drawing while the feet position is still at the origin.
		if (GetCenterFeetPosition() != Vector3.zero)
		{
			Gizmos.DrawWireSphere(GetCenterFeetPosition(), GroundRadiusCollider);
		}
	}
}
