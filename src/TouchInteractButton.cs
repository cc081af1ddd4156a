/*
 * A grabbable button that turns a hand grab into a press. The grab is released at once, and
 * ButtonPressed fires the UnityEvent, the animator trigger and the sound unless the button is
 * locally disabled. On the server it also sends an RPC so that other peers run ButtonPressed too.
 * IsGrabable allows a grab only while the enabled flag is set and two seconds have passed since
 * the last grab.
 */
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class TouchInteractButton : HawkNetworkSubBehaviour
{
	/// <summary>
	/// Seconds, compared with Time.time minus lastGrabTime.
	/// </summary>
	private const float TimeUtillPressIsAvaliable = 2f;

	private bool bButtonEnabled = true;

	private byte RPC_CLIENT_BUTTON_PRESSED;

	[SerializeField]
	public UnityEvent onButtonPressed;
	[EventRef]
	[SerializeField] string buttonPressSoundEvent;

	/// <summary>
	/// Starts at 0, so grabs are refused at first: when Time.time is 1.5, 1.5 minus 0 is less than
	/// 2.
	/// </summary>
	private float lastGrabTime = 0f;
	Animator animator;
	bool bButtonLocallyDisabled = false;

	PlayerController lastPresserController;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_BUTTON_PRESSED = networkObject.RegisterRPC(ClientButtonPressed);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		animator = GetComponent<Animator>();

		// The grab hooks are attached only once networking starts; before that, grabbing the child
		// does nothing.
		GrabInteract grabInteract = GetComponentInChildren<GrabInteract>();
		if (grabInteract)
		{
			grabInteract.onPlayerArmGrab += OnPlayerArmGrab;
			grabInteract.onPlayerArmRelease += OnPlayerArmRelease;
			grabInteract.isGrabbableFunc += IsGrabable;
		}
	}

	void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		lastGrabTime = Time.time;
		if (character)
		{
			lastPresserController = character.GetPlayerController();
		}
		// Releasing the hand at once makes a grab act as a single tap instead of a held
		// attachment.
		handJoint.ForceUngrab();
		OnPlayerArmPressed(character, handJoint);
	}

	void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
	{

	}

	void OnPlayerArmPressed(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		ButtonPressed();
	}

	public virtual void ButtonPressed()
	{
		// Clients that receive the RPC run this again, but they are not the server, so they do not
		// resend it.
		if (networkObject != null && networkObject.IsServer())
		{
			ServerOnButtonPressed();
		}

		// Local disabling only suppresses the effects here; the server relay above still runs.
		if (!bButtonLocallyDisabled)
		{
			onButtonPressed?.Invoke();

			if (animator)
			{
				animator.SetTrigger("Pressed");
			}

			if (!string.IsNullOrEmpty(buttonPressSoundEvent))
			{
				FMODUnity.RuntimeManager.PlayOneShotAttached(buttonPressSoundEvent, gameObject);
			}
		}
	}

	bool IsGrabable()
	{
		// Both the networked enabled flag and the cooldown must allow it.
		return bButtonEnabled && (Time.time - lastGrabTime >= TimeUtillPressIsAvaliable);
	}

	public virtual void SetButtonEnabled(bool bButtonEnabled)
	{
		this.bButtonEnabled = bButtonEnabled;
	}

	public bool IsButtonEnabled()
	{
		return bButtonEnabled;
	}

	//Only this button will be disabled, this will also not be networked.
	public void SetButtonLocallyDisabled(bool bButtonLocallyDisabled)
	{
		this.bButtonLocallyDisabled = bButtonLocallyDisabled;
	}

	public PlayerController GetLastPresserController()
	{
		return lastPresserController;
	}

	private void ServerOnButtonPressed()
	{
		if (networkObject == null || !networkObject.IsServer())
			return;

		// Others leaves out the server, which has already run the effects itself.
		networkObject.SendRPC(RPC_CLIENT_BUTTON_PRESSED, HawkNetworking.RPCRecievers.Others);
	}

	void ClientButtonPressed(HawkNetReader reader, HawkRPCInfo info)
	{
		ButtonPressed();
	}
}
