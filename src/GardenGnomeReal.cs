/*
 * Makes an interactable that plays an animation and grants a pet reward to a local player who has
 * not unlocked it. OnInteract stores the player and fires the animator trigger. Animation events
 * then swap the static mesh for the skinned one and back; the end event gives the reward and
 * clears the stored player. bAnimating blocks new interactions in between.
 */
using UnityEngine;

public class GardenGnomeReal : ActionInteract
{
	[SerializeField]
	private RewardPetData petReward = null;

	[SerializeField]
	private Animator animator = null;
	[SerializeField]
	private SkinnedMeshRenderer skinnedMeshRenderer = null;
	[SerializeField]
	private MeshRenderer meshRenderer = null;

	private bool bAnimating = false;

	private PlayerController playerController = null;

	protected override void OnInteract(PlayerController playerController)
	{
		if(bAnimating) { return; }

		this.playerController = playerController;

		bAnimating = true;
		if(animator)
		{
			animator.SetTrigger("tTrigger");
		}
	}

	public void AnimationEvent_Start()
	{
		if(skinnedMeshRenderer)
		{
			skinnedMeshRenderer.enabled = true;
		}

		if(meshRenderer)
		{
			meshRenderer.enabled = false;
		}
	}

	public void AnimationEvent_End()
	{
		bAnimating = false;

		// Only the local player who started the animation is rewarded.
		if(playerController && playerController.IsLocal() && petReward)
		{
			petReward.RewardLocal(playerController);
		}

		if (skinnedMeshRenderer)
		{
			skinnedMeshRenderer.enabled = false;
		}

		if (meshRenderer)
		{
			meshRenderer.enabled = true;
		}

		playerController = null;
	}

	public override bool IsAvaliableToEnter(PlayerController playerController)
	{
		if(!base.IsAvaliableToEnter(playerController) || bAnimating) { return false; }

		// Offered only to the local player, and only while the reward is still locked.
		if(playerController && playerController.IsLocal() && petReward && !petReward.IsRewardAlreadyUnlocked(playerController))
		{
			return true;
		}

		return false;
	}
}
