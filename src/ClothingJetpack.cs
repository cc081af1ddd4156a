/*
 * Gives the wearer a fuel-limited jetpack on the jump button. ClothingUpdate turns custom bit 0 on
 * or off from jump input, fuel and permission. Update drains or refills fuel according to that bit
 * and writes the fill level to the shared fuel indicator material. While the bit is on and the
 * custom action is allowed, OnPostMovement lifts the player body each physics step.
 * OnCustomMaskUpdated starts or stops the particles and looping sound, or plays a fail effect when
 * the bit is set while not allowed; OnClothesReady and OnClothesDestroy add and remove the
 * movement hook and clear the bit.
 */
using UnityEngine;
using FMODUnity;
using FMOD.Studio;
using STOP_MODE = FMOD.Studio.STOP_MODE;

public class ClothingJetpack : ClothingCustom
{
	private static int Shader_Progress_ID = Shader.PropertyToID("_Progress");

	/// <summary>
	/// Upward speed the body's vertical velocity is lerped toward while thrusting.
	/// </summary>
	private const float JET_PACK_SPEED = 6.0f;
	/// <summary>
	/// A full tank gives 3.5 s of thrust; at a regen rate of 1.0 per second, an empty tank also
	/// takes 3.5 s to refill.
	/// </summary>
	private const float JET_PACK_TIME = 3.5f;
	private const float JET_PACK_REGEN_SPEED = 1.0f;
	/// <summary>
	/// Once thrust has stopped, fuel must climb back to at least this before the jetpack can
	/// restart; stopping at 0.4, for example, needs 0.6 s of regen.
	/// </summary>
	private const float JET_PACK_MIN = 1.0f;
	private int Rewired_JetPackID;
	[SerializeField, FMODUnity.EventRef]
	private string jetPackSound = "event:/Objects/Objects_UFOJetpack";
	[SerializeField, FMODUnity.EventRef]
	private string jetPackFailSound = "event:/Objects/Objects_JetpackFail";
	[SerializeField]
	private ParticleSystem jetPackParticle;
	[SerializeField]
	private Transform[] fuelIndicators;
	[SerializeField]
	private ParticleSystem failParticleSystem;
	private EventInstance jetPackEvent;

	private float fuelTime;
	private Material fuelIndicatorMaterial;
	private bool bRefueling;

	protected override void Awake()
	{
		base.Awake();

		// Reading material clones the first indicator's material. Sharing that one clone across
		// every indicator lets a single SetFloat in Update drive them all.
		if(fuelIndicators.Length > 0 && fuelIndicators[0] != null)
		{
			MeshRenderer mesh = fuelIndicators[0].GetComponent<MeshRenderer>();
			if(mesh)
			{
				fuelIndicatorMaterial = mesh.material;
			}
		}

		if(fuelIndicatorMaterial)
		{
			foreach(Transform fuelIndicator in fuelIndicators)
			{
				MeshRenderer mesh = fuelIndicator.GetComponent<MeshRenderer>();
				if(mesh)
				{
					mesh.sharedMaterial = fuelIndicatorMaterial;
				}
			}
		}

		// The jetpack reuses the Jump action instead of a separate one.
		Rewired_JetPackID = Rewired.ReInput.mapping.GetActionId("Jump");

		fuelTime = JET_PACK_TIME;
	}

	protected override void Update()
	{
		base.Update();

		// Stays 0 when the custom action is not allowed, so the indicators show empty and fuel
		// neither drains nor refills.
		float progress = 0.0f;

		if(IsAllowedCustom())
		{
			if(GetCustomBit(0))
			{
				fuelTime -= Time.deltaTime;
				bRefueling = false;
			}
			else
			{
				fuelTime += Time.deltaTime * JET_PACK_REGEN_SPEED;
				bRefueling = true;
			}

			fuelTime = Mathf.Clamp(fuelTime, 0.0f, JET_PACK_TIME);

			// Normalised fill for the shader: 1.75 s of fuel, for example, gives 0.5.
			progress = fuelTime / JET_PACK_TIME;
		}

		if(fuelIndicatorMaterial)
		{
			fuelIndicatorMaterial.SetFloat(Shader_Progress_ID, progress);
		}
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		bool bJetPackActive = player.GetButton(Rewired_JetPackID) && bInputEnabled;
		bool bCurrentActive = GetCustomBit(0);
		// When the bit was off and the action is disallowed, a press still sets it.
		// OnCustomMaskUpdated turns that into the fail effect, and this check then clears the bit
		// on the next call.
		if(bCurrentActive && !IsAllowedCustom())
		{
			bJetPackActive = false;
		}

		if(bJetPackActive && fuelTime <= 0)
		{
			bJetPackActive = false;
		}

		// bRefueling is true whenever the bit is off, so this blocks starting with under 1.0 s of
		// fuel but never cuts off thrust already running.
		if(bRefueling && fuelTime < JET_PACK_MIN)
		{
			bJetPackActive = false;
		}

		// The bit is written only when the state changes, not every frame.
		if(bCurrentActive != bJetPackActive)
		{
			SetCustomBit(0, bJetPackActive);
		}
	}

	private void OnPostMovement(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		if(!IsAllowedCustom())
		{
			return;
		}

		if(GetCustomBit(0))
		{
			PlayerBody body = movement.GetPlayerBody();
			if (body)
			{
				// Lerp factor of 5 per second of physics time. With a 0.02 s fixed step, vertical
				// velocity moves 10% of the way toward 6 each step.
				body.SetRagdollVelocityLerpY(JET_PACK_SPEED, Time.fixedDeltaTime * 5.0f);
			}
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);

		PlayerCharacterMovement movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			movement.onPostMovement += OnPostMovement;
		}

		SetCustomBit(0, false);
		SetJetPackOn(false);
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		PlayerCharacterMovement movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			movement.onPostMovement -= OnPostMovement;
		}

		SetCustomBit(0, false);
		SetJetPackOn(false);
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		bool bJetPackActive = GetCustomBit(0);

		if(IsAllowedCustom())
		{
			SetJetPackOn(bJetPackActive);
		}
		else
		{
			SetJetPackOn(false);

			if(bJetPackActive)
			{
				PlayJetPackFailed();
			}
		}
	}

	private void PlayJetPackFailed()
	{
		if(failParticleSystem && !failParticleSystem.isPlaying)
		{
			failParticleSystem.Play();
			RuntimeManager.PlayOneShotAttached(jetPackFailSound, failParticleSystem.gameObject);
		}
	}

	private void SetJetPackOn(bool bJetPackOn)
	{
		if(jetPackParticle)
		{
			if(bJetPackOn)
			{
				jetPackParticle.Play();

				// The validity check stops repeated turn-on calls from stacking extra sound
				// instances.
				if(!jetPackEvent.isValid())
				{
					jetPackEvent = RuntimeManager.CreateInstance(jetPackSound);
					RuntimeManager.AttachInstanceToGameObject(jetPackEvent, jetPackParticle.transform);
					jetPackEvent.start();
				}
			}
			else
			{
				jetPackParticle.Stop();

				if (jetPackEvent.isValid())
				{
					jetPackEvent.stop(STOP_MODE.ALLOWFADEOUT);
					jetPackEvent.release();
					// Clearing the handle makes isValid false, so the next turn-on creates a fresh
					// instance.
					jetPackEvent.clearHandle();
				}
			}
		}
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		if(jetPackEvent.isValid())
		{
			jetPackEvent.stop(STOP_MODE.IMMEDIATE);
			jetPackEvent.release();
		}
	}
}
