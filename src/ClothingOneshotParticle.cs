/*
 * Lets the local player trigger a one-shot particle effect from an input hint. Pressing the hinted
 * button sets custom bit 0. OnCustomMaskUpdated then hides the listed renderers and starts
 * AwaitParticles, which plays every particle and waits for the longest one plus 0.1 s. On the
 * server it then clears the bit, and the renderers are shown again. The hint stays hidden while
 * the effect runs.
 */
using UnityEngine;
using System.Collections;

public class ClothingOneshotParticle : ClothingCustom
{
	private const string Rewired_InputString = "Character_Special_01";
	[SerializeField]
	private string displayText = "Clothing";
	[SerializeField]
	private BaseParticle[] particles;
	[SerializeField]
	private Renderer[] hideWhenNotReady;
	private int rewired_ToggleId;

	private FMOD.Studio.EventInstance onIdleInstance;

	private bool bOn;

	private Coroutine coroutine;

	protected override void Awake()
	{
		base.Awake();

		rewired_ToggleId = Rewired.ReInput.mapping.GetActionId(Rewired_InputString);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		if(onIdleInstance.isValid())
		{
			onIdleInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			onIdleInstance.release();
		}

		SetInputHintVisible(false);
	}

	protected override void ClothingUpdate(Rewired.Player player, bool bInputEnabled, bool bInEnteredAction)
	{
		// The hint is hidden while in an entered action with input on, while the wait coroutine
		// runs, or while the bit is set, so a new play cannot start mid-effect.
		if((bInputEnabled && bInEnteredAction) || coroutine != null || GetCustomBit(0))
		{
			SetInputHintVisible(false);
		}
		else
		{
			SetInputHintVisible(true);
		}
	}

	protected override void OnClothesReady(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesReady(clothingPiece, characterCustomize);

		coroutine = null;

		HideWhenNotReadyRenderer(false);

		// Only the server clears a leftover bit, just as AwaitParticles clears it only on the
		// server.
		if(IsServer() && GetCustomBit(0))
		{
			SetCustomBit(0, false);
		}
	}

	protected override void OnClothesDestroy(ClothingPiece clothingPiece, CharacterCustomize characterCustomize)
	{
		base.OnClothesDestroy(clothingPiece, characterCustomize);

		SetInputHintVisible(false);
	}

	protected override void OnCustomMaskUpdated(byte customMask)
	{
		bool bOn = GetCustomBit(0);
		if(bOn)
		{
			// A new wait coroutine starts each time the bit is seen set; the field keeps only the
			// newest one.
			coroutine = StartCoroutine(AwaitParticles());
			HideWhenNotReadyRenderer(true);
		}
		else
		{
			HideWhenNotReadyRenderer(false);
		}
	}

	private void HideWhenNotReadyRenderer(bool bHide)
	{
		for (int i = 0; i < hideWhenNotReady.Length; i++)
		{
			if (hideWhenNotReady[i])
			{
				hideWhenNotReady[i].enabled = !bHide;
			}
		}
	}

	private IEnumerator AwaitParticles()
	{
		float maxDuration = 0.0f;
		for(int i=0;i<particles.Length;i++)
		{
			if(particles[i])
			{
				float duration = particles[i].GetLongestDuration();
				if(duration >= maxDuration)
				{
					maxDuration = duration;
				}

				particles[i].Play();
			}
		}

		// Durations of 2.0 and 3.0, for example, give a 3.1 s wait: the longest particle plus 0.1
		// s.
		yield return new WaitForSeconds(maxDuration + 0.1f);

		if(IsServer())
		{
			SetCustomBit(0, false);
		}

		coroutine = null;
	}

	private void SetInputHintVisible(bool bVisible)
	{
		if(playerController && playerController.IsLocal())
		{
			PlayerControllerInputHint inputHint = playerController.GetPlayerControllerInputHint();
			if(inputHint)
			{
				if(bVisible)
				{
					// OnAction is the hint's callback and acts only on the frame the button goes
					// down.
					inputHint.AddHint(this, Rewired_InputString, "Play " + displayText, OnAction);
				}
				else
				{
					inputHint.RemoveHint(this, Rewired_InputString);
				}
			}
		}
	}

	private void OnAction(InputHintData hintData, Rewired.Player player)
	{
		if(player.GetButtonDown(rewired_ToggleId))
		{
			SetCustomBit(0, true);
		}
	}

	public bool IsPlayingParticle()
	{
		for(int i=0;i<particles.Length;i++)
		{
			if(particles[i].IsPlaying())
			{
				return true;
			}
		}

		return false;
	}
}
