/*
 * Adds a mid-air second jump. Every jump reported by the movement callback starts JumpCheck, which
 * polls each physics step while the body is airborne and the action is allowed. It waits for the
 * jump input to be released and pressed again, then, at least 0.1 s after the jump, sets the
 * body's vertical velocity to jumpForce, sets custom bit 0 and starts Cooldown. No further boost
 * fires while Cooldown runs; it clears the bit after the longest particle duration. Setting the
 * bit plays the particles and sound, and permission shows as a 0 or 1 progress value on the boots'
 * second material.
 */
using UnityEngine;
using System.Collections;

public class ClothingMoonBoots: ClothingCustom
{
	private static int Shader_Progress_ID = Shader.PropertyToID("_Progress");
	/// <summary>
	/// Minimum seconds between the start of JumpCheck and the boost.
	/// </summary>
	private const float TimeAfterJumpForDoubleJump = 0.1f;

	[SerializeField]
	private float jumpForce = 15.0f;
	[SerializeField]
	private BaseParticle[] baseParticles;
	[SerializeField, FMODUnity.EventRef]
	private string sound;

	private Coroutine cooldownCoroutine;
	private Coroutine jumpCoroutine;

	private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

	private PlayerCharacterMovement movement;
	private PlayerCharacterInput input;

	private SkinnedMeshRenderer skinnedMesh;
	private MaterialPropertyBlock propertyBlock;

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);

		skinnedMesh = clothingPiece.GetSkinnedMeshRenderer();
		input = null;

		movement = characterCustomize.gameObject.GetComponent<PlayerCharacterMovement>();
		if(movement)
		{
			movement.onJumpCallback += OnJump;
			input = movement.GetComponent<PlayerCharacterInput>();
		}

		propertyBlock = clothingPiece.GetPropertyBlock();

		// Applies the initial progress value. propertyBlock must be fetched before this call
		// because the handler writes to it.
		OnClothingAllowedCustomChanged(IsAllowedCustom());
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		if(movement)
		{
			movement.onJumpCallback -= OnJump;
		}

		if (cooldownCoroutine != null)
		{
			StopCoroutine(cooldownCoroutine);
			cooldownCoroutine = null;
		}

		if(GetCustomBit(0))
		{
			SetCustomBit(0, false);
		}
	}

	private void OnJump(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		if(!IsAllowedCustom())
		{
			return;
		}

		// Restarting on each jump keeps only one check alive and resets its timer and input
		// tracking to the newest jump.
		if(jumpCoroutine != null)
		{
			StopCoroutine(jumpCoroutine);
		}

		jumpCoroutine = StartCoroutine(JumpCheck(movement, rigidbody));
	}

	private IEnumerator JumpCheck(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		float jumpTime = Time.time;
		bool bDoubleJump = false;

		bool bInputOff = false;

		// The loop ends when the movement is gone, the body lands or the action is disallowed, so
		// a boost can only happen before landing.
		while(movement && !movement.IsGrounded() && IsAllowedCustom())
		{
			yield return fixedUpdate;
			float timeElapsed = Time.time - jumpTime;

			// The first jump's press is usually still held at this point. Without waiting for a
			// release, the held button would count as the second jump at once.
			if(!bInputOff)
			{
				//Make sure player jump input is turned off first
				if(!input.GetLatestInput().bJump)
				{
					bInputOff = true;
				}
			}
			else
			{
				//Check for second jump input
				if(input.GetLatestInput().bJump)
				{
					bDoubleJump = true;
				}
			}

			// Requiring no running cooldown allows at most one boost per cooldown window, even
			// across several jumps.
			if(timeElapsed >= TimeAfterJumpForDoubleJump && cooldownCoroutine == null && bDoubleJump)
			{
				if(!bDoubleJump)
				{
					break;
				}

				PlayerBody body = movement.GetPlayerBody();
				if(!body)
				{
					break;
				}

				// Velocity is set rather than added, so the boost height does not depend on the
				// current fall speed.
				body.SetRagdollVelocityY(jumpForce);
				SetCustomBit(0, true);
				cooldownCoroutine = StartCoroutine(Cooldown());
				break;
			}
		}

		jumpCoroutine = null;
	}

	private IEnumerator Cooldown()
	{
		// The cooldown lasts as long as the longest particle: durations of 0.5 and 1.2 give just
		// over 1.2 s. With no particles, it ends after one frame.
		float maxDuration = 0.0f;
		for(int i=0;i<baseParticles.Length;i++)
		{
			float duration = baseParticles[i].GetLongestDuration();
			if(duration > maxDuration)
			{
				maxDuration = duration;
			}
		}

		float time = Time.time;
		while((Time.time - time) <= maxDuration)
		{
			yield return null;
		}

		// Nulling the field first lets the next airborne check boost again. Clearing the bit
		// triggers no effect, because OnCustomMaskUpdated only reacts to the bit being set.
		cooldownCoroutine = null;
		SetCustomBit(0, false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		bool bState = GetCustomBit(0);
		if(bState)
		{
			for (int i=0;i<baseParticles.Length;i++)
			{
				baseParticles[i].Play();
			}

			if(!string.IsNullOrEmpty(sound) && movement)
			{
				FMODUnity.RuntimeManager.PlayOneShotAttached(sound, movement.GetPlayerBody().gameObject);
			}
		}
	}

	protected override void OnClothingAllowedCustomChanged(bool bAllowedCustom)
	{
		base.OnClothingAllowedCustomChanged(bAllowedCustom);

		// Material index 1 of the skinned mesh gets 1 when the action is allowed and 0 otherwise.
		propertyBlock.SetFloat(Shader_Progress_ID, IsAllowedCustom() ? 1.0f : 0.0f);
		if(skinnedMesh)
		{
			skinnedMesh.SetPropertyBlock(propertyBlock, 1);
		}
	}
}
