/*
 * Runs a cement-mixer station. While it is on, the seated local player's look-axis motion is
 * turned into a shared state of rotation, progress and cement speed. That state is applied every
 * frame to the mixer transform, animator, UI and FMOD parameter, and sent about 30 times a second
 * to the server, which applies it and relays it to other peers. Turning on fills the cement mesh
 * over 2.5 s and turning off drains it over 1.6 s, each with its own sound. The spinner prompt,
 * and so any input, appears only after the fill finishes. The server turns the machine off once
 * progress reaches 1.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using UnityEngine;

public class ConstructionRecycleMachineMixer : ConstructionRecycleMachineType
{
	private const string Rewired_MixButton_H = "LookDeltaX";

	private const string Rewired_MixButton_V = "LookDeltaY";

	/// <summary>
	/// 1/30 s, so input is sent at most about 30 times per second however fast frames run.
	/// </summary>
	private const float InputDataSendInterval = 0.033333335f;

	/// <summary>
	/// Cement speed only builds while the absolute dot of world up and the mixer's right axis lies
	/// between these bounds, which is an angle of about 37° to 60° between those axes.
	/// </summary>
	private const float MoveCementDotMin = 0.5f;

	private const float MoveCementDotMax = 0.8f;

	private byte RPC_SERVER_UPDATE_INPUT_DATA;

	private byte RPC_CLIENT_UPDATE_INPUT_DATA;

	[SerializeField]
	private Transform mixerTransform;

	[SerializeField]
	private Animator mixerAnimator;

	[SerializeField]
	private Transform cementFillTransform;

	/// <summary>
	/// Scales progress per second of spinning; a full spin value of 3 with multiplier 1 adds 3 per
	/// second, so progress goes from 0 to 1 in about a third of a second.
	/// </summary>
	[SerializeField]
	private float progressMultipler = 1f;

	[SerializeField]
	[EventRef]
	private string cementFillSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_CementMixer_FillingUp";

	[SerializeField]
	[EventRef]
	private string cementDrainingSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_CementMixer_Draining";

	[SerializeField]
	[EventRef]
	private string cementMixerSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_CementMixer";

	[SerializeField]
	private SoundRoomData soundRoom;

	/// <summary>
	/// Result of casting the base's UI in OnUIReady; it is null until that UI is loaded or if it is
	/// another type.
	/// </summary>
	private UIConstructionRecycleMachine uiConstruction;

	private Coroutine playerInputCoroutine;

	/// <summary>
	/// Last frame's input; the signed angle from it to the new input gives the spin direction.
	/// </summary>
	private Vector2 previousInput;

	/// <summary>
	/// State shared by the input loop, CementMovement and both RPC handlers; remote copies
	/// overwrite it.
	/// </summary>
	private ConstructionRecycleMachineMixerInputData inputData;

	private float clientSendInputTime;

	/// <summary>
	/// Non-null while a fill or drain animation runs; CheckUI keeps the prompt hidden until it is
	/// null.
	/// </summary>
	private Coroutine drainFillCoroutine;

	/// <summary>
	/// One instance serves both the fill and the drain sound, so each start first stops and
	/// releases the other.
	/// </summary>
	private EventInstance fillDrainSoundInstance;

	private EventInstance cementMixerInstance;

	private Coroutine cementMovementCoroutine;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_SERVER_UPDATE_INPUT_DATA = networkObject.RegisterRPC(ServerUpdateInputData);
		RPC_CLIENT_UPDATE_INPUT_DATA = networkObject.RegisterRPC(ClientUpdateInputData);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// The cement mesh stays hidden until OnTurnOn shows it at zero height.
		cementFillTransform.gameObject.SetActive(value: false);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (fillDrainSoundInstance.isValid())
		{
			fillDrainSoundInstance.stop(STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
		}
		if (cementMixerInstance.isValid())
		{
			cementMixerInstance.stop(STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, cementMixerInstance);
		}
	}

	protected override void OnTurnOn()
	{
		base.OnTurnOn();
		// Only creates the loop sound if none is playing, so repeated turn-ons do not stack
		// instances.
		if (!cementMixerInstance.isValid() && !string.IsNullOrEmpty(cementMixerSound))
		{
			cementMixerInstance = WobblySoundRoomManager.CreateInstance(soundRoom, cementMixerSound);
			cementMixerInstance.set3DAttributes(RuntimeUtils.To3DAttributes(base.transform.position));
			cementMixerInstance.start();
		}
		if (fillDrainSoundInstance.isValid())
		{
			fillDrainSoundInstance.stop(STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
			// Clearing the handle makes isValid false, so later checks do not release it twice.
			fillDrainSoundInstance.clearHandle();
		}
		if (!string.IsNullOrEmpty(cementFillSound))
		{
			fillDrainSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, cementFillSound);
			fillDrainSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(cementFillTransform.position));
			fillDrainSoundInstance.start();
		}
		// Stops a drain still running so two coroutines do not both write the mesh scale.
		if (drainFillCoroutine != null)
		{
			StopCoroutine(drainFillCoroutine);
		}
		inputData.cementSpeed = 0f;
		// Started only once; it exits by itself after the machine is off and the cement has
		// stopped.
		if (cementMovementCoroutine == null)
		{
			cementMovementCoroutine = StartCoroutine(CementMovement());
		}
		// Fill starts empty; FillDrainEnumerator grows y from 0 to 1 over 2.5 s, then CheckUI
		// shows the prompt.
		cementFillTransform.localScale = new Vector3(1f, 0f, 1f);
		cementFillTransform.gameObject.SetActive(value: true);
		drainFillCoroutine = StartCoroutine(FillDrainEnumerator(1f, 2.5f));
	}

	protected override void OnTurnOff()
	{
		base.OnTurnOff();
		if (fillDrainSoundInstance.isValid())
		{
			fillDrainSoundInstance.stop(STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
			fillDrainSoundInstance.clearHandle();
		}
		if (!string.IsNullOrEmpty(cementDrainingSound))
		{
			fillDrainSoundInstance = WobblySoundRoomManager.CreateInstance(soundRoom, cementDrainingSound);
			fillDrainSoundInstance.set3DAttributes(RuntimeUtils.To3DAttributes(cementFillTransform.position));
			fillDrainSoundInstance.start();
		}
		if (cementMixerInstance.isValid())
		{
			// The loop sound may fade out here, while the fill/drain sound is cut off at once.
			cementMixerInstance.stop(STOP_MODE.ALLOWFADEOUT);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, cementMixerInstance);
			cementMixerInstance.clearHandle();
		}
		if (drainFillCoroutine != null)
		{
			StopCoroutine(drainFillCoroutine);
		}
		cementFillTransform.gameObject.SetActive(value: true);
		// Drains from the current height to 0 over 1.6 s and hides the mesh only once that is
		// done.
		drainFillCoroutine = StartCoroutine(FillDrainEnumerator(0f, 1.6f, delegate
		{
			cementFillTransform.gameObject.SetActive(value: false);
		}));
		// base.OnTurnOff has already stopped the input loop, so nothing rewrites this reset before
		// the next run starts from zero progress.
		inputData = default(ConstructionRecycleMachineMixerInputData);
	}

	/// <summary>
	/// Only acts when the seat is empty, decaying cement speed by 1 per second (full speed stops in
	/// 1 s) and refreshing visuals; with a driver, CheckInput or the RPCs update the state instead.
	/// </summary>
	private IEnumerator CementMovement()
	{
		while (IsOn() || inputData.cementSpeed > 0f)
		{
			yield return null;
			if (!GetDriverController())
			{
				inputData.cementSpeed = Mathf.MoveTowards(inputData.cementSpeed, 0f, Time.deltaTime);
				OnInputUpdated(inputData);
			}
		}
		cementMovementCoroutine = null;
	}

	/// <summary>
	/// Time-based rather than frame-based: with seconds 2.5, at 1.25 s t is 0.5 and y is halfway.
	/// Mathf.Lerp clamps t, so the last pass sets y exactly to the target.
	/// </summary>
	private IEnumerator FillDrainEnumerator(float targetScaleY, float seconds, Action onComplete = null)
	{
		Vector3 startScale = cementFillTransform.localScale;
		float time = Time.time;
		float t = 0f;
		while (t <= 1f)
		{
			yield return null;
			t = (Time.time - time) / seconds;
			float y = Mathf.Lerp(startScale.y, targetScaleY, t);
			cementFillTransform.localScale = new Vector3(startScale.x, y, startScale.z);
		}
		// Cleared before CheckUI so the prompt can appear now that the animation is over.
		drainFillCoroutine = null;
		CheckUI();
		if (fillDrainSoundInstance.isValid())
		{
			fillDrainSoundInstance.stop(STOP_MODE.ALLOWFADEOUT);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, fillDrainSoundInstance);
			fillDrainSoundInstance.clearHandle();
		}
		onComplete?.Invoke();
	}

	/// <summary>
	/// The prompt shows only when the machine is on and no fill or drain is running.
	/// </summary>
	private void CheckUI()
	{
		if (uiConstruction)
		{
			if (drainFillCoroutine == null && IsOn())
			{
				uiConstruction.ShowSpinnerPrompt("LookDeltaX");
			}
			else
			{
				uiConstruction.HideSpinnerPrompt();
			}
		}
	}

	protected override void OnUIReady(UIElement ui)
	{
		base.OnUIReady(ui);
		ui.Show();
		uiConstruction = ui as UIConstructionRecycleMachine;
		CheckUI();
		// Pushes the present state so a freshly loaded UI shows the current progress at once.
		OnInputUpdated(inputData);
	}

	protected override void StartControlling(PlayerController localController)
	{
		base.StartControlling(localController);
		// The guard keeps a second driver change from starting a second input loop.
		if (playerInputCoroutine == null)
		{
			playerInputCoroutine = StartCoroutine(CheckInput());
		}
	}

	protected override void StopControlling(PlayerController localController)
	{
		base.StopControlling(localController);
		if (playerInputCoroutine != null)
		{
			StopCoroutine(playerInputCoroutine);
			playerInputCoroutine = null;
		}
	}

	/// <summary>
	/// Per-frame loop on the local driver's side. A zero input makes SignedAngle return 0, so no
	/// spin builds while the prompt is hidden.
	/// </summary>
	private IEnumerator CheckInput()
	{
		while (true)
		{
			yield return null;
			PlayerController driverController = GetDriverController();
			if (!driverController)
			{
				continue;
			}
			PlayerControllerInputManager playerControllerInputManager = driverController.GetPlayerControllerInputManager();
			if (playerControllerInputManager && playerControllerInputManager.IsGameplayInputEnabled())
			{
				Rewired.Player rewiredPlayer = playerControllerInputManager.GetRewiredPlayer();
				if (rewiredPlayer != null)
				{
					Vector2 input = Vector2.zero;
					if (uiConstruction && uiConstruction.IsShowingSpinnerPrompt())
					{
						input.x = rewiredPlayer.GetAxisRelative("LookDeltaX", 50f);
						input.y = rewiredPlayer.GetAxisRelative("LookDeltaY", 50f);
					}
					// Negated so clockwise motion gives a positive value. Counter-clockwise gives
					// 0, anything above 0.001 becomes 1, and after the ×3 full spin is 3, which
					// turns the mixer 300 degrees per second.
					float spinAmount = (0f - Vector2.SignedAngle(previousInput, input)) * 1f;
					if (spinAmount < 0f)
					{
						spinAmount = 0f;
					}
					else if (spinAmount > 0.001f)
					{
						spinAmount = 1f;
					}
					spinAmount *= 3f;
					float rotation = inputData.rotation;
					rotation -= spinAmount * Time.deltaTime * 100f;
					// Rotation only decreases, so the remainder keeps it within (-360, 0].
					rotation %= 360f;
					inputData.rotation = rotation;
					previousInput = input;
					float uprightDot = Vector3.Dot(Vector3.up, mixerTransform.right);
					// The absolute value makes a tilt either way count the same.
					uprightDot = Mathf.Abs(uprightDot);
					if (spinAmount > 0f)
					{
						inputData.progress += spinAmount * progressMultipler * Time.deltaTime;
						inputData.progress = Mathf.Clamp01(inputData.progress);
					}
					// Needs full spin (3 passes the 0.1 check) and a tilt inside the dot range; it
					// then adds 30 per second, clamped to 1. Otherwise speed decays at 1 per
					// second.
					if (spinAmount >= 0.1f && uprightDot >= MoveCementDotMin && uprightDot <= MoveCementDotMax)
					{
						inputData.cementSpeed += spinAmount * 10f * Time.deltaTime;
						inputData.cementSpeed = Mathf.Clamp01(inputData.cementSpeed);
					}
					else
					{
						inputData.cementSpeed = Mathf.MoveTowards(inputData.cementSpeed, 0f, Time.deltaTime);
					}
					if (Time.time - clientSendInputTime >= InputDataSendInterval)
					{
						clientSendInputTime = Time.time;
						networkObject.SendRPCUnreliable(RPC_SERVER_UPDATE_INPUT_DATA, RPCRecievers.NotLocalOwner, inputData.SerializeNonAlloc());
					}
				}
			}
			else
			{
				// With gameplay input disabled the cement stops at once rather than decaying.
				inputData.cementSpeed = 0f;
			}
			// Applied locally every frame; only the network send is throttled.
			OnInputUpdated(inputData);
		}
	}

	/// <summary>
	/// Z rotation is multiplied by the object's x scale, so a machine mirrored with a negative x
	/// scale spins the other way.
	/// </summary>
	private void OnInputUpdated(ConstructionRecycleMachineMixerInputData inputData)
	{
		if (mixerTransform)
		{
			Vector3 localEulerAngles = mixerTransform.localEulerAngles;
			localEulerAngles.z = inputData.rotation * base.transform.lossyScale.x;
			mixerTransform.localEulerAngles = localEulerAngles;
		}
		if (uiConstruction)
		{
			uiConstruction.SetProgressValue(inputData.progress);
		}
		mixerAnimator.SetFloat("CementSpeed", inputData.cementSpeed);
		if (cementMixerInstance.isValid())
		{
			cementMixerInstance.setParameterByName("RotationSpeed", inputData.cementSpeed);
		}
		// Only the server ends the run; TurnOff fires the completion callback and sends the off
		// state to clients.
		if (networkObject.IsServer() && Mathf.Approximately(inputData.progress, 1f))
		{
			TurnOff();
		}
	}

	/// <summary>
	/// Clients apply the relayed state, except the driver's own peer, which already holds newer
	/// local values.
	/// </summary>
	private void ClientUpdateInputData(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			PlayerController driverController = GetDriverController();
			if (driverController && driverController.networkObject.IsOwner())
			{
				return;
			}
			inputData = inputData.Deserialize<ConstructionRecycleMachineMixerInputData>(reader.ReadBytesAndSize());
			OnInputUpdated(inputData);
		}
	}

	/// <summary>
	/// Accepts input only from the current driver's owner or the host, and only while on, then
	/// relays it to the others.
	/// </summary>
	private void ServerUpdateInputData(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			return;
		}
		PlayerController driverController = GetDriverController();
		if ((driverController && driverController.networkObject.GetOwner() == info.sender) || info.sender.IsHost)
		{
			if (IsOn())
			{
				ConstructionRecycleMachineMixerInputData receivedInputData = reader.ReadBytesAndSize().Deserialize<ConstructionRecycleMachineMixerInputData>();
				// When the server itself owns the driver, its input loop has already applied this
				// state.
				if (!driverController.networkObject.IsOwner())
				{
					inputData = receivedInputData;
					OnInputUpdated(receivedInputData);
				}
				networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_INPUT_DATA, RPCRecievers.NotOwner, receivedInputData.SerializeNonAlloc());
			}
		}
	}
}
