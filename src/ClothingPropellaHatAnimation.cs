/*
 * Drives the hat's animator and looping sound, and reports when lift should apply. SetPropellaOn
 * sets the animator's bOn parameter. StartSound creates and starts the sound only if no instance
 * is held, MakeFly marks the copter state that ClothingPropellaHat checks, and ReleaseSound
 * triggers the event's cue and releases it. All of these except MakeFly clear the copter state.
 */
using UnityEngine;
using STOP_MODE = FMOD.Studio.STOP_MODE;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class ClothingPropellaHatAnimation : MonoBehaviour
{
	[SerializeField, FMODUnity.EventRef]
	private string sound = "event:/Objects/Objects_PropellerHat";

	private Animator animator;

	private bool bInCopterState;

	private FMOD.Studio.EventInstance eventInstance;

	private void Awake()
	{
		animator = GetComponentInChildren<Animator>();
		if (animator)
		{
			// Keeps the animator controller's state when the component is disabled, instead of
			// resetting it.
			animator.keepAnimatorControllerStateOnDisable = true;
		}
	}

	private void OnDisable()
	{
		if(eventInstance.isValid())
		{
			eventInstance.stop(STOP_MODE.IMMEDIATE);
			eventInstance.release();
		}
	}

	public void StartSound()
	{
		bInCopterState = false;

		if(!eventInstance.isValid())
		{
			eventInstance = RuntimeManager.CreateInstance(sound);
			RuntimeManager.AttachInstanceToGameObject(eventInstance, transform);
			eventInstance.start();
		}
	}

	public void MakeFly()
	{
		bInCopterState = true;
	}

	public void ReleaseSound()
	{
		bInCopterState = false;

		if (eventInstance.isValid())
		{
			eventInstance.triggerCue();
			eventInstance.release();
			// Clearing the handle lets the next StartSound create a new instance.
			eventInstance.clearHandle();
		}
	}

	public void SetPropellaOn(bool bOn)
	{
		bInCopterState = false;

		if (animator)
		{
			animator.SetBool("bOn", bOn);
		}
	}

	public bool IsInCopterState()
	{
		return bInCopterState;
	}
}
