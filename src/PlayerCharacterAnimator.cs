/*
 * Relays Animator events on this object: footstep events go to the body's ragdoll feet, and emote
 * end events go to the character's anim controller. Start finds these through the parent
 * PlayerCharacter. Until they are found, the events do nothing.
 */
using UnityEngine;

using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class PlayerCharacterAnimator : MonoBehaviour
{
	private PlayerCharacterAnimController animController;

	private PlayerCharacter playerCharacter;

	private PlayerBody playerBody;
	private RagdollFoot leftFoot;
	private RagdollFoot rightFoot;

	void Start()
	{
		playerCharacter = GetComponentInParent<PlayerCharacter>();

		if (playerCharacter)
		{
			playerBody = playerCharacter.GetPlayerBody();
			animController = playerCharacter.GetPlayerCharacterAnimController();
		}

		if (playerBody)
        {
			leftFoot = playerBody.GetLeftFoot();
			rightFoot = playerBody.GetRightFoot();
		}
	}

	/// <summary>
	/// Used for events where both feet step together; it triggers the left foot, then the right.
	/// </summary>
	public void LeftRightFootStepAnimationEvent()
	{
		LeftFootStepAnimationEvent();
		RightFootStepAnimationEvent();
	}
	public void LeftFootStepAnimationEvent()
    {
		leftFoot?.FootStep();
    }
	public void RightFootStepAnimationEvent()
	{
		rightFoot?.FootStep();
	}

	public void Emote_LeftArmEndEvent()
	{
		animController?.Emote_LeftArmEndEvent();
	}

	public void Emote_RightArmEndEvent()
    {
		animController?.Emote_RightArmEndEvent();
    }
	
	public void Emote_BaseEndEvent()
    {
		animController?.Emote_BaseEndEvent();
    }
}
