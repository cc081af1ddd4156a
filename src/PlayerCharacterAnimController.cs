/*
 * Drives a networked player character's Animator and ragdoll: it sets chest and hip angles,
 * movement and emote parameters, and switches the body between free movement and locked poses
 * (stand, sit, saddle) attached to a rigidbody. Awake hooks into the parent PlayerCharacter's
 * network-start and RPC-registration callbacks, and Start caches the body, movement, hip rigidbody
 * and hand joints from it. Pose changes and emote playback run only on the server; other peers
 * send emote requests through the registered RPC, which the server feeds back into PlayEmote after
 * checking that the sender is the owner. Emote flags are set when a trigger fires and cleared by
 * animation end events relayed from PlayerCharacterAnimator.
 */
using UnityEngine;

using HawkNetworking;

[DisallowMultipleComponent]
public class PlayerCharacterAnimController : MonoBehaviour
{
	#region Variables

	/// <summary>
	/// Hashed once so the per-frame SetBool and SetFloat calls skip string hashing; the other
	/// parameters in this class are still set by name.
	/// </summary>
	private static int A_LeftArmIsPointing_ID = Animator.StringToHash("bLeftArmIsPointing");
	private static int A_RightArmIsPointing_ID = Animator.StringToHash("bRightArmIsPointing");
	private static int A_XVelocity_ID = Animator.StringToHash("xVelocity");
	private static int A_ZVelocity_ID = Animator.StringToHash("zVelocity");

	/// <summary>
	/// Assigned by RegisterRPCs and used by clients in PlayEmote to address ServerSetEmote; it is
	/// not set before that callback runs.
	/// </summary>
	private byte RPC_SERVER_SET_EMOTE;

	[Header("Main")]
	[SerializeField] private Animator playerAnimator;
	/// <summary>
	/// Point placed on the seat by Sitdown and Saddle; Stand uses feetTransform for the same role.
	/// </summary>
	[SerializeField] private Transform bottomSitdownTransform;
	[SerializeField] private Transform feetTransform;
	/// <summary>
	/// Rotated directly by SetChestLookAngle, SetHipLookAngle and OrienateHipFromNormal.
	/// </summary>
	[SerializeField] private Transform anim_ChestTransform;
	[SerializeField] private Transform anim_hipTransform;

	[Header("Ragdoll Targets")]
	[SerializeField] private RagdollAnimTarget hipAnimTarget;
	[SerializeField] private RagdollAnimTarget chestAnimTarget;
	[SerializeField] private RagdollAnimTarget headAnimTarget;
	
	[SerializeField] private RagdollAnimTarget leftUpperArmAnimTarget;
	[SerializeField] private RagdollAnimTarget leftLowerArmAnimTarget;
	
	[SerializeField] private RagdollAnimTarget rightUpperArmAnimTarget;
	[SerializeField] private RagdollAnimTarget rightLowerArmAnimTarget;

	[SerializeField] private RagdollAnimTarget leftUpperLegAnimTarget;
	[SerializeField] private RagdollAnimTarget leftLowerLegAnimTarget;

	[SerializeField] private RagdollAnimTarget rightUpperLegAnimTarget;
	[SerializeField] private RagdollAnimTarget rightLowerLegAnimTarget;

	[Header("Physics Attach")]
	[SerializeField] private PlayerAttach playerHipAttach;
	[SerializeField] private PlayerAttach playerHeadAttach;
	[SerializeField] private PlayerAttach playerChestAttach;

	private Rigidbody hipRigidbody;

	private PlayerCharacter playerCharacter;
	private PlayerCharacterMovement playerCharacterMovement;

	private HawkNetworkObject networkObject;

	private RagdollHandJoint leftHandJoint;
	private RagdollHandJoint rightHandJoint;

	private PlayerBody playerBody;

	/// <summary>
	/// Each flag is true from the moment its trigger fires until its end event, and blocks
	/// re-triggering while it is true.
	/// </summary>
	private bool bPlayingLeftArmEmote = false;
	private bool bPlayingRightArmEmote = false;
	private bool bPlayingDefaultEmote = false;
	
	#endregion

	#region Core

	/// <summary>
	/// networkObject stays null until NetworkStart runs, so PlayEmote and the pose methods return
	/// early before then.
	/// </summary>
	void Awake()
    {
		playerCharacter = GetComponentInParent<PlayerCharacter>();
		if (playerCharacter)
		{
			playerCharacter.networkStart.AddCallback(NetworkStart);
			playerCharacter.registerRPCs.AddCallback(RegisterRPCs);
		}
	}

	void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_SERVER_SET_EMOTE = networkObject.RegisterRPC(ServerSetEmote);
	}

	/// <summary>
	/// Relies on playerCharacter having been found in Awake; hand joints are cached only when a
	/// body was found.
	/// </summary>
	void Start()
    {
		if (playerCharacter)
		{
			playerBody = playerCharacter.GetPlayerBody();
			playerCharacterMovement = playerCharacter.GetPlayerCharacterMovement();
			hipRigidbody = playerCharacter.GetHipRigidbody();
		}

		if (playerBody)
		{
			leftHandJoint = playerBody.GetLeftHand();
			rightHandJoint = playerBody.GetRightHand();
		}
	}

    #endregion

    #region Animation Setting

    public void	SetChestLookAngle(float targetChestX)
	{
		if (!(anim_ChestTransform is null))
		{
			// Read-modify-write, so only the x angle changes and y and z keep their current
			// values.
			Vector3 euler = anim_ChestTransform.transform.localEulerAngles;
			euler.x = targetChestX;
			anim_ChestTransform.transform.localEulerAngles = euler;
		}
	}

	public void SetHipLookAngle(float targetHipY)
	{
		if (!(anim_hipTransform is null))
		{
			// Only the y angle is replaced; x and z are kept.
			Vector3 euler = anim_hipTransform.transform.localEulerAngles;
			euler.y = targetHipY;
			anim_hipTransform.transform.localEulerAngles = euler;
		}
	}

	public void	OrienateHipFromNormal(Vector3 normal)
	{
		if (anim_hipTransform)
		{
			// FromToRotation turns the current up onto the normal, and composing it with the
			// current rotation keeps the heading while tilting the hip.
			Quaternion toRot = Quaternion.FromToRotation(anim_hipTransform.up, normal) * anim_hipTransform.rotation;
			// The blend factor uses the fixed timestep: with a 0.02 s step, t is 0.1, so each call
			// covers a tenth of the remaining angle.
			anim_hipTransform.rotation = Quaternion.Slerp(anim_hipTransform.rotation, toRot, Time.fixedDeltaTime * 5f);
		}
	}

	public void ResetChest()
	{
		SetChestLookAngle(0f);
	}
	
	#endregion

	#region Emote

	/// <summary>
	/// Clearing the flag lets the next PlayEmote fire the left-arm trigger again; ResetPointing
	/// hands the joint back after PlayEmote_LeftArm disabled pointing.
	/// </summary>
	public void Emote_LeftArmEndEvent()
	{
		bPlayingLeftArmEmote = false;

		if (leftHandJoint)
		{
			leftHandJoint.ResetPointing();
		}
	}

	public void Emote_RightArmEndEvent()
    {
		bPlayingRightArmEmote = false;

		if (rightHandJoint)
		{
			rightHandJoint.ResetPointing();
		}
    }

	public void Emote_BaseEndEvent()
    {
		bPlayingDefaultEmote = false;
	}

	/// <summary>
	/// Client can request for an emote to be played
	/// </summary>
	public void PlayEmote(EmoteBaseType emote = EmoteBaseType.None, EmoteLeftArmType leftArmEmote = EmoteLeftArmType.None, EmoteRightArmType rightArmEmote = EmoteRightArmType.None)
	{
		// Before NetworkStart there is no network object, so the request is dropped.
		if (networkObject is null)
			return;

		if (networkObject.IsServer())
		{
			// While the character is in an action, the server ignores emote requests, including
			// ones relayed from clients.
			if (playerCharacter.HasEnteredAction())
				return;

			// Default clears any stand, sit or saddle pose, detaches every attach point and
			// re-enables movement before the emote starts.
			Default();

			PlayEmote_Base(emote);

			PlayEmote_LeftArm(leftArmEmote);

			PlayEmote_RightArm(rightArmEmote);

			// The right-arm index is set here, while the base and left indices are set inside
			// their helpers. For example, PlayEmote(None, None, X) fires only the right-arm
			// trigger and sets EmoteIndex and EmoteLeftArmIndex to their None values.
			playerAnimator.SetInteger("EmoteRightArmIndex", (byte)rightArmEmote);
			return;
		}

		// Clients send the three enums as bytes in base, left, right order; ServerSetEmote reads
		// them back in the same order.
		networkObject.SendRPC(RPC_SERVER_SET_EMOTE, RPCRecievers.Server, (byte)emote, (byte)leftArmEmote, (byte)rightArmEmote);
    }

	void PlayEmote_LeftArm(EmoteLeftArmType leftArmEmote)
	{
		// The trigger fires only for a non-None emote when none is playing; a repeat request while
		// playing only updates the index.
		if (leftArmEmote != EmoteLeftArmType.None && !bPlayingLeftArmEmote)
		{
			playerAnimator.SetTrigger("tEmoteLeftArm");
			bPlayingLeftArmEmote = true;
		}

		playerAnimator.SetInteger("EmoteLeftArmIndex", (byte)leftArmEmote);

		// This runs whenever an emote is still playing, even if this request was None: pointing
		// stays off and the upper arm stays stiff until the end event.
		if (leftHandJoint && bPlayingLeftArmEmote)
		{
			leftHandJoint.SetIsAllowedToPoint(false);

			leftHandJoint.GetRagdollUpperArm()?.SetStrength(RagdollAnimTarget.DriveType.Drive16000);
		}
	}

	void PlayEmote_RightArm(EmoteRightArmType rightArmEmote)
	{
		// Same gating as the left arm; the index for this arm is set by PlayEmote.
		if (rightArmEmote != EmoteRightArmType.None && !bPlayingRightArmEmote)
		{
			playerAnimator.SetTrigger("tEmoteRightArm");
			bPlayingRightArmEmote = true;
		}

		if (rightHandJoint && bPlayingRightArmEmote)
		{
			rightHandJoint.SetIsAllowedToPoint(false);

			rightHandJoint.GetRagdollUpperArm()?.SetStrength(RagdollAnimTarget.DriveType.Drive16000);
		}
	}

	void PlayEmote_Base(EmoteBaseType baseEmote)
	{
		// Same gating as the arm helpers: the trigger fires once per emote, and the index is
		// always written.
		if (baseEmote != EmoteBaseType.None && !bPlayingDefaultEmote)
		{
			playerAnimator.SetTrigger("tEmote");
			bPlayingDefaultEmote = true;
		}

		playerAnimator.SetInteger("EmoteIndex", (byte)baseEmote);
	}
	#endregion

	#region Animation State

	/// <summary>
	/// Undoes Stand, Sitdown and Saddle: it clears the pose flags, sets bDefault, makes the arms
	/// floppy, detaches all points, unlocks the ragdoll, unlocks and restarts hip targeting, and
	/// re-enables movement.
	/// </summary>
	public void Default()
	{
		if (networkObject is null || !networkObject.IsServer())
			return;

		ResetAnimation();

		if (playerAnimator)
		{
			playerAnimator.SetBool("bDefault", true);
			SetHandDrivemode(false);

			ForceUnattach(AttachType.AttachAll);

			if (playerCharacter)
			{
				RagdollController ragdollController = playerCharacter.GetRagdollController();
				if (ragdollController)
				{					
					ragdollController.UnlockRagdollState();
				}
			}
		}

		if (hipAnimTarget)
		{
			hipAnimTarget.UnlockTarget(this);
			hipAnimTarget.StartTargeting();
		}

		if (playerCharacterMovement)
		{
			playerCharacterMovement.enabled = true;
		}
	}

	/// <summary>
	/// Server only. It teleports the hip so the feet land on standTransform, attaches to the
	/// rigidbody, locks the ragdoll and hip target, and disables movement until Default.
	/// </summary>
	public void Stand(AttachType attachType, Rigidbody attach, Transform standTransform, bool bDriveMode = false)
	{
		if (networkObject is null || !networkObject.IsServer())
			return;

		ResetAnimation();

		if (playerAnimator && standTransform && feetTransform && playerBody && hipRigidbody)
		{
			// New Orientation
			hipRigidbody.transform.up = standTransform.up;

			// New Position
			Vector3 bottomOffset = hipRigidbody.transform.position - feetTransform.position;
			// The offset is measured after reorientation. With the hip at (0,1,0), the feet at
			// (0,0,0) and standTransform at (5,2,5), the hip moves to (5,3,5). Both the rigidbody
			// and the transform are written, so they agree at once.
			hipRigidbody.position = hipRigidbody.transform.position = (standTransform.position + bottomOffset);
			hipRigidbody.rotation = hipRigidbody.transform.rotation = standTransform.rotation;

			// Attached after the teleport, so the attachment is made with the body already in
			// place, ignoring collisions with the attached body.
			Attach(attachType, attach, true);

			// Set animation
			playerAnimator.SetBool("bDefault", true);

			RagdollController ragdollController = playerCharacter.GetRagdollController();
			if (ragdollController)
			{
				// The ragdoll is woken before it is locked, so it holds the new pose.
				ragdollController.Wakeup(true);
				ragdollController.LockRagdollState();
			}
		}

		if (hipAnimTarget)
		{
			// Stops hip targeting and locks it to this controller; Default unlocks it with the
			// same owner.
			hipAnimTarget.StopTargeting();
			SetHandDrivemode(bDriveMode);

			hipAnimTarget.LockTarget(this);
		}

		if (playerCharacterMovement)
		{
			playerCharacterMovement.enabled = false;
		}
	}

	/// <summary>
	/// Same sequence as Stand, but it aligns bottomSitdownTransform with the seat and sets
	/// bSitdown. There is no feetTransform check.
	/// </summary>
	public void Sitdown(AttachType attachType, Rigidbody attach, Transform seatTransform, bool bDriveMode = false)
	{
		if (networkObject is null || !networkObject.IsServer())
			return;

		ResetAnimation();

		if (playerAnimator && seatTransform && playerBody && hipRigidbody)
		{
			hipRigidbody.transform.up = seatTransform.up;

			// New Position
			Vector3 bottomOffset = hipRigidbody.transform.position - bottomSitdownTransform.position;
			hipRigidbody.position = hipRigidbody.transform.position = (seatTransform.position + bottomOffset);
			hipRigidbody.rotation = hipRigidbody.transform.rotation = seatTransform.rotation;

			Attach(attachType, attach, true);

			// Set Animation
			playerAnimator.SetBool("bSitdown", true);

			RagdollController ragdollController = playerCharacter.GetRagdollController();
			if (ragdollController)
			{
				ragdollController.Wakeup(true);
				ragdollController.LockRagdollState();
			}
		}

		if (hipAnimTarget)
		{
			hipAnimTarget.StopTargeting();
			SetHandDrivemode(bDriveMode);
			hipAnimTarget.LockTarget(this);
		}

		if (playerCharacterMovement)
		{
			playerCharacterMovement.enabled = false;
		}
	}

	/// <summary>
	/// Identical to Sitdown except for the animator flag bSaddle.
	/// </summary>
	public void Saddle(AttachType attachType, Rigidbody attach, Transform seatTransform, bool bDriveMode = false)
	{
		if (networkObject is null || !networkObject.IsServer())
			return;

		ResetAnimation();

		if (playerAnimator && seatTransform && playerBody && hipRigidbody)
		{
			hipRigidbody.transform.up = seatTransform.up;

			// New Position
			Vector3 bottomOffset = hipRigidbody.transform.position - bottomSitdownTransform.position;
			hipRigidbody.position = hipRigidbody.transform.position = (seatTransform.position + bottomOffset);
			hipRigidbody.rotation = hipRigidbody.transform.rotation = seatTransform.rotation;

			Attach(attachType, attach, true);

			// Set Animation
			playerAnimator.SetBool("bSaddle", true);

			RagdollController ragdollController = playerCharacter.GetRagdollController();
			if (ragdollController)
			{
				ragdollController.Wakeup(true);
				ragdollController.LockRagdollState();
			}
		}

		if (hipAnimTarget)
		{
			hipAnimTarget.StopTargeting();
			SetHandDrivemode(bDriveMode);
			hipAnimTarget.LockTarget(this);
		}

		if (playerCharacterMovement)
		{
			playerCharacterMovement.enabled = false;
		}
	}

	/// <summary>
	/// Drive mode raises both pointing flags and gives the upper arms animation strength; otherwise
	/// they go floppy. The arms are changed only when both hand joints are known.
	/// </summary>
	void SetHandDrivemode(bool bDrivemode)
	{
		if (playerAnimator)
		{
			playerAnimator.SetBool(A_LeftArmIsPointing_ID, bDrivemode);
			playerAnimator.SetBool(A_RightArmIsPointing_ID, bDrivemode);

			if (leftHandJoint && rightHandJoint)
			{
				if (bDrivemode)
				{
					leftHandJoint.GetRagdollUpperArm()?.GiveAnimStrength();
					rightHandJoint.GetRagdollUpperArm()?.GiveAnimStrength();
				}
				else
				{
					leftHandJoint.GetRagdollUpperArm()?.GiveAnimFloppy();
					rightHandJoint.GetRagdollUpperArm()?.GiveAnimFloppy();
				}
			}
		}
	}

	#endregion

	#region Physics Attach

	/// <summary>
	/// Each set flag attaches one point, so AttachHip|AttachChest attaches the hip and chest but
	/// not the head.
	/// </summary>
	public void Attach(AttachType attachType, Rigidbody attach, bool ignoreCollision = false)
	{
		if ((attachType & AttachType.AttachHip) != 0)
		{
			playerHipAttach?.Attach(attach, ignoreCollision);
		}

		if ((attachType & AttachType.AttachHead) != 0)
		{
			playerHeadAttach?.Attach(attach, ignoreCollision);
		}

		if ((attachType & AttachType.AttachChest) != 0)
		{
			playerChestAttach?.Attach(attach, ignoreCollision);
		}
	}

	/// <summary>
	/// Mirrors Attach, detaching only the given rigidbody from each flagged point.
	/// </summary>
	public void Unattach(AttachType attachType, Rigidbody attach)
	{
		if ((attachType & AttachType.AttachHip) != 0)
		{
			playerHipAttach?.Unattach(attach);
		}

		if ((attachType & AttachType.AttachHead) != 0)
		{
			playerHeadAttach?.Unattach(attach);
		}

		if ((attachType & AttachType.AttachChest) != 0)
		{
			playerChestAttach?.Unattach(attach);
		}
	}

	/// <summary>
	/// Detaches flagged points without naming a rigidbody; Default uses AttachAll.
	/// </summary>
	public void ForceUnattach(AttachType attachType)
	{
		if ((attachType & AttachType.AttachHip) != 0)
		{
			playerHipAttach?.ForceUnattach();
		}

		if ((attachType & AttachType.AttachHead) != 0)
		{
			playerHeadAttach?.ForceUnattach();
		}

		if ((attachType & AttachType.AttachChest) != 0)
		{
			playerChestAttach?.ForceUnattach();
		}
	}

	#endregion

	#region RagdollAnimTargets Helpers

	/// <summary>
	/// Each set bit in the mask stops one target; bits are independent, so any combination works.
	/// </summary>
	public void StopRagdollAnimTargets(RagdollAnimTargetType mask)
	{
		if ((mask & RagdollAnimTargetType.HipAnim) != 0)
		{
			hipAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.ChestAnim) != 0)
		{
			chestAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.HeadAnim) != 0)
		{
			headAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftUpperArmAnim) != 0)
		{
			leftUpperArmAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftLowerArmAnim) != 0)
		{
			leftLowerArmAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightUpperArmAnim) != 0)
		{
			rightUpperArmAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightLowerArmAnim) != 0)
		{
			rightLowerArmAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftUpperLegAnim) != 0)
		{
			leftUpperLegAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftLowerLegAnim) != 0)
		{
			leftLowerLegAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightUpperLegAnim) != 0)
		{
			rightUpperLegAnimTarget?.StopTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightLowerLegAnim) != 0)
		{
			rightLowerLegAnimTarget?.StopTargeting();
		}
	}

	/// <summary>
	/// Mirror of StopRagdollAnimTargets for starting targets.
	/// </summary>
	public void StartRagdollAnimTargets(RagdollAnimTargetType mask)
	{
		if ((mask & RagdollAnimTargetType.HipAnim) != 0)
		{
			hipAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.ChestAnim) != 0)
		{
			chestAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.HeadAnim) != 0)
		{
			headAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftUpperArmAnim) != 0)
		{
			leftUpperArmAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftLowerArmAnim) != 0)
		{
			leftLowerArmAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightUpperArmAnim) != 0)
		{
			rightUpperArmAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightLowerArmAnim) != 0)
		{
			rightLowerArmAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftUpperLegAnim) != 0)
		{
			leftUpperLegAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.LeftLowerLegAnim) != 0)
		{
			leftLowerLegAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightUpperLegAnim) != 0)
		{
			rightUpperLegAnimTarget?.StartTargeting();
		}

		if ((mask & RagdollAnimTargetType.RightLowerLegAnim) != 0)
		{
			rightLowerLegAnimTarget?.StartTargeting();
		}
	}

	#endregion

	#region Misc

	/// <summary>
	/// Runs first in Default and every pose method, so afterwards only the one pose flag that
	/// method sets remains true. It also zeroes velocities and pointing.
	/// </summary>
	public void ResetAnimation()

	{
		if (playerBody)
		{
			playerBody.ResetBodyPose();
		}

		ResetChest();

		UpdateDefaultAnimation(0f, 0f, false, false);

		if (playerAnimator)
		{
			playerAnimator.SetBool("bDefault", false);
			playerAnimator.SetBool("bSitdown", false);
			playerAnimator.SetBool("bSaddle", false);
		}
	}

	public void UpdateDefaultAnimation(float horizontal, float vertical, RagdollHandJoint leftHandJoint, RagdollHandJoint rightHandJoint)
	{
		// If either joint is null, nothing is written and the previous parameters stay.
		if (!(leftHandJoint is null) && !(rightHandJoint is null))
		{
			UpdateDefaultAnimation(horizontal, vertical, leftHandJoint.IsPointing(), rightHandJoint.IsPointing());
		}
	}

	public void UpdateDefaultAnimation(float horizontal, float vertical, bool bLeftArmPointing, bool bRightArmPointing)
	{
		if (playerAnimator)
		{
			playerAnimator.SetBool(A_LeftArmIsPointing_ID, bLeftArmPointing);
			playerAnimator.SetBool(A_RightArmIsPointing_ID, bRightArmPointing);

			// Dead zone: 0.08 becomes 0, while 0.15 passes through unchanged.
			if (Mathf.Abs(horizontal) <= 0.1f)
				horizontal = 0f;

			if (Mathf.Abs(vertical) <= 0.1f)
				vertical = 0f;

			playerAnimator.SetFloat(A_XVelocity_ID, horizontal);
			playerAnimator.SetFloat(A_ZVelocity_ID, vertical);
		}
	}

	#endregion

	#region Network RPC Methods

	void ServerSetEmote(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only the owner's requests are honoured; on the server, PlayEmote then takes its local
		// path instead of sending again.
		if (networkObject.GetOwner() == info.sender)
		{
			EmoteBaseType baseEmote = (EmoteBaseType)reader.ReadByte();
			EmoteLeftArmType leftArmEmote = (EmoteLeftArmType)reader.ReadByte();
			EmoteRightArmType rightArmEmote = (EmoteRightArmType)reader.ReadByte();

			PlayEmote(baseEmote, leftArmEmote, rightArmEmote);
		}
	}

	#endregion

	#region Getters Setters

	public Animator GetPlayerAnimator() 
	{ 
		return playerAnimator; 
	}


	/// <summary>
	/// Reflects the flag set by PlayEmote_LeftArm and cleared by the end event.
	/// </summary>
	public bool IsEmoteLeftArmPlaying()
    {
		return bPlayingLeftArmEmote;
    }
	public bool IsEmoteRightArmPlaying()
	{
		return bPlayingRightArmEmote;
	}

	public bool IsEmoteDefaultPlaying()
	{
		return bPlayingDefaultEmote;
	}


	#endregion
}
