/*
 * Turns a hat into a toggleable hover gadget. The local player's input hint calls
 * OnPropellaToggle, which flips custom bit 0, and OnCustomMaskUpdated passes the bit to the hat's
 * animator. While the bit is on and the animation component reports its copter state,
 * OnPostMovement lerps the body's vertical velocity toward 5 each physics step. Losing permission
 * forces the bit off, and OnClothesReady and OnClothesDestroy add and remove the movement hook.
 */
using UnityEngine;

public class ClothingPropellaHat : ClothingCustom
{
	private const string Rewired_PropellaToggleString = "Character_Special_01";

	private const float HEIGHT_SPEED = 5.0f;

	private int rewired_PropellaToggleID;

	private ClothingPropellaHatAnimation hatAnimation;

	private InputHintAction inputAction;

	/// <summary>
	/// The toggle callback is wrapped once here and reused on every AddHint call.
	/// </summary>
	public ClothingPropellaHat()
	{
		inputAction = new InputHintAction(OnPropellaToggle);
	}

	protected override void Awake()
	{
		base.Awake();

		rewired_PropellaToggleID = Rewired.ReInput.mapping.GetActionId(Rewired_PropellaToggleString);

		hatAnimation = GetComponentInChildren<ClothingPropellaHatAnimation>();
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		// The hint shows only with input on, outside an entered action, and while the action is
		// allowed.
		if(!bInputEnabled || bInEnteredAction || !IsAllowedCustom())
		{
			SetInputHintVisible(false);
		}
		else
		{
			SetInputHintVisible(true);
		}
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		bool bState = IsPropellaHatOn();
		SetPropellaHatOn_Internal(bState);
	}

	private void OnPostMovement(PlayerCharacterMovement movement, Rigidbody rigidbody)
	{
		if(!IsAllowedCustom())
		{
			return;
		}

		if(hatAnimation && hatAnimation.IsInCopterState() && IsPropellaHatOn())
		{
			PlayerBody body = movement.GetPlayerBody();
			if (body)
			{
				// With a 0.02 s fixed step, vertical velocity moves 10% of the way toward 5 each
				// step.
				body.SetRagdollVelocityLerpY(HEIGHT_SPEED, Time.fixedDeltaTime * 5.0f);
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

		SetPropellaHatOn(false);
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		PlayerCharacterMovement movement = characterCustomize.GetComponent<PlayerCharacterMovement>();
		if (movement)
		{
			movement.onPostMovement -= OnPostMovement;
		}

		SetInputHintVisible(false);
	}

	protected override void OnClothingAllowedCustomChanged(bool bAllowedCustom)
	{
		base.OnClothingAllowedCustomChanged(bAllowedCustom);

		if(!bAllowedCustom)
		{
			SetPropellaHatOn(false);
		}
	}

	private void SetPropellaHatOn(bool bOn)
	{
		SetCustomBit(0, bOn);
	}

	private void SetPropellaHatOn_Internal(bool bOn)
	{
		if (hatAnimation)
		{
			hatAnimation.SetPropellaOn(bOn);
		}
	}

	private void SetInputHintVisible(bool bVisible)
	{
		if(playerController && playerController.IsLocal())
		{
			PlayerControllerInputHint playerInputHint = playerController.GetPlayerControllerInputHint();
			if(playerInputHint)
			{
				if(bVisible)
				{
					// The label offers the opposite of the current state, for example "Turn Off
					// Gadget Hat" while the hat is on.
					string onOffText = IsPropellaHatOn()? "Off" : "On";
					playerInputHint.AddHint(this, Rewired_PropellaToggleString, "Turn " + onOffText + " Gadget Hat", inputAction);
				}
				else
				{
					playerInputHint.RemoveHint(this, Rewired_PropellaToggleString);
				}
			}
		}
	}

	private void OnPropellaToggle(InputHintData hintData, Rewired.Player player)
	{
		// Only the button-down frame flips the state, so holding the button does not toggle
		// repeatedly; the bit is written only when it changes.
		bool bInput = player.GetButtonDown(rewired_PropellaToggleID);

		bool bCurrentActive = GetCustomBit(0);
		bool bDesiredActive = bCurrentActive;
		if(bInput)
		{
			bDesiredActive = !bDesiredActive;
		}

		if(bCurrentActive != bDesiredActive)
		{
			SetPropellaHatOn(bDesiredActive);
		}
	}

	private bool IsPropellaHatOn()
	{
		return GetCustomBit(0);
	}
}
