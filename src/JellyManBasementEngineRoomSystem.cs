/*
 * Runs a networked engine-temperature minigame: the server drifts a dial between cold (-1) and hot
 * (1), players push it back with two stand buttons, and time spent near the centre fills a
 * progress bar. The server does all simulation in ServerUpdateDial, writes the results into the
 * shared updatePacket, and streams it to other peers at most every 0.05 s. Every peer then drives
 * the dial, progress bar, lights, particles and engine sound from that packet in
 * OnUpdatePacketUpdated. Turning on and off goes through the ClientSetOn RPC, so OnTurnedOn and
 * OnTurnedOff run on every peer that handles it. Failure and success each start a cutscene, and
 * success also sets a buffered completed flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class JellyManBasementEngineRoomSystem : HawkNetworking.HawkNetworkBehaviour
{
	/// <summary>
	/// Base drift rate in dial units per second; at 0.4 the dial goes from centre to an extreme in
	/// 2.5 s.
	/// </summary>
	private const float DialSpeed = 0.4f;
	/// <summary>
	/// Seconds the dial must stay at or beyond ±0.9 before the engine fails; also the length of the
	/// dial's eased return to zero after shutdown.
	/// </summary>
	private const float SecondsTillEngineGoesBad = 1.0f;
	/// <summary>
	/// How long one stand-button push replaces the drift.
	/// </summary>
	private const float PullSpeedTime = 2.0f;
	/// <summary>
	/// Range in seconds, drawn with Random.Range, between chances to reverse the drift while the
	/// dial is calm.
	/// </summary>
	private const float DialChangeDirectionMin = 2.0f;
	private const float DialChangeDirectionMax = 4.0f;

	/// <summary>
	/// Half-width in degrees of the zone where progress fills; with the dial's default 66-degree
	/// maximum this is |value| &lt;= 30/66, about 0.45.
	/// </summary>
	[SerializeField] private float goodDialAngle = 30.0f;
	/// <summary>
	/// Progress gained per second inside the good zone; 0.1 means 10 seconds in the zone to
	/// complete.
	/// </summary>
	[SerializeField] private float engineProgressSpeed = 0.1f;
	[SerializeField, FMODUnity.EventRef]
	private string engineSound = "event:/Objects/JellyManMission/Objects_JellyMission_EngineTest_Engine";
	[SerializeField, FMODUnity.EventRef]
	private string successSound = "event:/Music/Stings/JellyManBasement_TaskComplete_Sting_1";

	[SerializeField] private TouchButtonSet turnOnButton;
	[SerializeField] private JellyManBasementEngineRoomTempDial tempDial;
	[SerializeField] private JellyManBasementEngineRoomEngineProgress engineProgress;
	[SerializeField] private StandButton coldStandButton;
	[SerializeField] private StandButton hotStandButton;

	[SerializeField] private BaseParticle[] calmEngineParticles;
	[SerializeField] private BaseParticle[] hotEngineParticles;
	[SerializeField] private BaseParticle[] coldEngineParticles;
	[SerializeField] private BaseParticle[] cooldownParticles;
	[SerializeField] private BaseParticle[] heatUpParticles;

	[SerializeField] private Transform engineTransform;
	[SerializeField] private SoundRoomData soundRoom;

	[SerializeField] private JellyManBasementEngineFakeHeatCold fakeHeatCold;

	[SerializeField] private ShutterDoor shutterDoor;

	[SerializeField] private CameraFocusTransition jellyManCamera;
	[SerializeField] private CameraFocusTransition jellyManCameraHardCut;

	[SerializeField] private MissionDialogScriptableObject[] failedDialogs;
	[SerializeField] private MissionDialogScriptableObject completeDialog;
	[SerializeField] private PlayerControllersRadius cutsceneRadius;

	[SerializeField] private CameraFocusTransition shutterCamera;

	[SerializeField] private string engineConveyorBeltGUIDStr;

	[SerializeField] private BaseParticle tooHotFailedParticle;

	/// <summary>
	/// RPC ids filled in by RegisterRPCs and passed as the first argument of each SendRPC.
	/// </summary>
	private byte RPC_CLIENT_SET_ON;
	private byte RPC_CLIENT_UPDATE_PACKET;
	private byte RPC_CLIENT_FAILED;
	private byte RPC_CLIENT_SUCCESS;
	private byte RPC_CLIENT_SET_COMPLETED;

	/// <summary>
	/// Changes only in OnTurnedOn and OnTurnedOff, which run when ClientSetOn is handled, not
	/// inside ServerSetOn itself.
	/// </summary>
	private bool bOn = false;
	private Coroutine systemUpdateCoroutine;
	private Coroutine resetSystemCoroutine;
	/// <summary>
	/// Fixed time of the last packet send, used to throttle ServerUpdatePacket.
	/// </summary>
	private float serverUpdatePacketTime;
	/// <summary>
	/// Signed drift rate; OnTurnedOn sets it to -DialSpeed and ServerUpdateDial may flip its sign.
	/// </summary>
	private float currentDialSpeed;

	/// <summary>
	/// Signed push rate and the Time.time the push started, set by the stand-button handlers and
	/// read by ServerUpdateDial.
	/// </summary>
	private float pullSpeed;
	private float pullTime;

	/// <summary>
	/// Time.time of the last tick the dial was inside ±0.9, or of the last failure; the failure
	/// timer counts from it.
	/// </summary>
	private float timeTooHotCold;

	/// <summary>
	/// dialTime marks when the current calm stretch began; dialChangeTime is the random wait before
	/// the next chance to reverse.
	/// </summary>
	private float dialTime;
	private float dialChangeTime;

	private FMOD.Studio.EventInstance engineInstance;

	private Coroutine cutsceneCoroutine;

	/// <summary>
	/// Shared state: the server writes it in ServerUpdateDial, other peers overwrite it in
	/// ClientUpdatePacket, and all peers render from it.
	/// </summary>
	private JellyManEngineRoomSystemPacket updatePacket = new JellyManEngineRoomSystemPacket();

	private bool bCompleted;

	/// <summary>
	/// Last states applied to the particle sets, so particles are switched only when these change.
	/// </summary>
	private JellyManEngineRoomSystemPacket.EngineTemp previousEngineTemp;
	private JellyManEngineRoomSystemPacket.EngineTargetTemp previousEngineTempTarget;

	protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
		RPC_CLIENT_UPDATE_PACKET = networkObject.RegisterRPC(ClientUpdatePacket);
		RPC_CLIENT_FAILED = networkObject.RegisterRPC(ClientFailed);
		RPC_CLIENT_SUCCESS = networkObject.RegisterRPC(ClientSuccess);
		RPC_CLIENT_SET_COMPLETED = networkObject.RegisterRPC(ClientSetCompleted);
	}

	protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		coldStandButton.onButtonPressed.AddListener(OnColdButtonPressed);
		hotStandButton.onButtonPressed.AddListener(OnHotButtonPressed);
		turnOnButton.onButtonPressed.AddListener(OnTurnOnButtonPressed);

		// On the server the turn-on button starts enabled so the first run can begin.
		if (networkObject.IsServer())
		{
			turnOnButton.SetOn(true, true, true);
		}
	}

	protected override void NetworkPost(HawkNetworking.HawkNetworkObject networkObject)
	{
		base.NetworkPost(networkObject);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		// Stops the engine loop immediately and releases it so it does not outlive this object.
		if (engineInstance.isValid())
		{
			engineInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, engineInstance);
		}
	}

	private void OnHotButtonPressed()
	{
		// Push toward hot at 1.2 times the drift magnitude; with drift 0.4 that is 0.48 per second
		// for 2 s, about 0.96 of dial range per press.
		pullSpeed = Mathf.Abs(currentDialSpeed * 1.2f);
		pullTime = Time.time;

		updatePacket.engineTargetTemp = JellyManEngineRoomSystemPacket.EngineTargetTemp.Hot;

		// Stays disabled until the push window ends; ServerUpdateDial then re-enables both
		// buttons.
		hotStandButton.SetServerInteractable(false);
	}

	private void OnColdButtonPressed()
	{
		// Same as the hot push with the sign forced negative, whatever the current drift
		// direction.
		pullSpeed = -Mathf.Abs(currentDialSpeed * 1.2f);
		pullTime = Time.time;

		updatePacket.engineTargetTemp = JellyManEngineRoomSystemPacket.EngineTargetTemp.Cold;

		coldStandButton.SetServerInteractable(false);
	}

	/// <summary>
	/// Eases temperatureValue from its shutdown value to 0 over SecondsTillEngineGoesBad, applying
	/// the packet on each step so the dial visibly returns to centre. Lerp clamps alpha, so the
	/// final pass with alpha just above 1 lands exactly on 0.
	/// </summary>
	private IEnumerator ServerResetSystemUpdate()
	{
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

		float alpha = 0.0f;
		float time = Time.fixedTime;
		float dialTemp = updatePacket.temperatureValue;

		while (alpha <= 1.0f)
		{
			yield return fixedUpdate;

			alpha = (Time.fixedTime - time) / SecondsTillEngineGoesBad;
			updatePacket.temperatureValue = Mathf.Lerp(dialTemp, 0.0f, alpha);

			ServerUpdatePacket();
		}

		resetSystemCoroutine = null;
	}

	/// <summary>
	/// Ticks once per physics step until OnTurnedOff stops it; only the server sends packets and
	/// simulates.
	/// </summary>
	private IEnumerator SystemUpdate()
	{
		WaitForFixedUpdate fixedUpdate = new();
		while (true)
		{
			yield return fixedUpdate;

			if (networkObject.IsServer())
			{
				ServerUpdatePacket();
				ServerUpdateDial();
			}
		}
	}

	/// <summary>
	/// One server simulation step. The dial moves by the push or by the drift, never both, is
	/// clamped to [-1, 1], fills progress inside the good zone, then is classified as calm, hot or
	/// cold. Example: dial at -0.5 and hot pressed; after 2 s at 0.48 per second it reaches about
	/// 0.46, then the drift resumes.
	/// </summary>
	private void ServerUpdateDial()
	{
		float dialValue = updatePacket.temperatureValue;
		// A push lasts while no more than 2 s of Time.time have passed since the press.
		bool bPulling = (Time.time - pullTime) <= PullSpeedTime;
		if (bPulling)
		{
			dialValue += pullSpeed * Time.fixedDeltaTime;
		}
		else
		{
			// Outside the push window both buttons are re-enabled and the target visual cleared,
			// on every such tick.
			hotStandButton.SetServerInteractable(true);
			coldStandButton.SetServerInteractable(true);

			updatePacket.engineTargetTemp = JellyManEngineRoomSystemPacket.EngineTargetTemp.None;

			dialValue += currentDialSpeed * Time.fixedDeltaTime;
		}

		dialValue = Mathf.Clamp(dialValue, -1.0f, 1.0f);
		updatePacket.temperatureValue = dialValue;

		float maxAngle = tempDial.GetMaxAngle();
		// Converts the normalised value to degrees through the dial's maximum angle, so
		// goodDialAngle is compared in degrees.
		float angleValue = dialValue * maxAngle;

		bool bGoodDialAngle = Mathf.Abs((angleValue)) <= goodDialAngle;
		if (bGoodDialAngle)
		{
			// Progress never decreases here; it only pauses while the dial is outside the zone.
			updatePacket.engineProgress = Mathf.MoveTowards(updatePacket.engineProgress, 1.0f, Time.fixedDeltaTime * engineProgressSpeed);

			bool bCompletedServerTask = updatePacket.engineProgress >= 1.0f;
			if (bCompletedServerTask)
			{
				// Completion turns the engine off, but the rest of this tick still classifies the
				// temperature.
				Complete();
			}
		}

		// Thresholds: |v| >= 0.9 is extreme and can fail, |v| < 0.7 is calm, and the band between
		// keeps the previous engineTemp.
		bool bTooHot = dialValue >= 0.9f;
		bool bTooCold = dialValue <= -0.9f;
		if (bTooHot || bTooCold)
		{
			// Holding dialTime at now keeps a direction switch from firing right after the dial
			// leaves the extreme zone.
			dialTime = Time.time;

			if (bTooCold)
			{
				updatePacket.engineTemp = JellyManEngineRoomSystemPacket.EngineTemp.Cold;
			}
			else
			{
				updatePacket.engineTemp = JellyManEngineRoomSystemPacket.EngineTemp.Hot;
			}

			// timeTooHotCold was last set on the final tick below 0.9, so this fails once the dial
			// has stayed extreme for a full second; resetting it after failing keeps a second
			// failure from following at once.
			bool bCanFailed = Time.time - timeTooHotCold >= SecondsTillEngineGoesBad;
			if (bCanFailed)
			{
				timeTooHotCold = Time.time;
				Failed(updatePacket.engineTemp == JellyManEngineRoomSystemPacket.EngineTemp.Cold ? PostEngine.TooCold : PostEngine.TooHot);
				// Returns so nothing after the failure overwrites the packet state.
				return;
			}
		}
		else
		{
			// Every tick inside ±0.9 restarts the failure timer.
			timeTooHotCold = Time.time;
			bool bCalm = Mathf.Abs(dialValue) < 0.7f;
			if (bCalm)
			{
				updatePacket.engineTemp = JellyManEngineRoomSystemPacket.EngineTemp.Calm;

				// In calm, after the random 2–4 s wait there is a 20% chance to reverse the drift;
				// otherwise the wait is redrawn and the drift keeps its sign.
				bool bShouldSwitchDirection = Time.time - dialTime >= dialChangeTime;
				if (bShouldSwitchDirection)
				{
					dialChangeTime = UnityEngine.Random.Range(DialChangeDirectionMin, DialChangeDirectionMax);
					dialTime = Time.time;

					if (UnityEngine.Random.value <= 0.2f)
					{
						currentDialSpeed = -currentDialSpeed;
					}
				}
			}
			else
			{
				// Between 0.7 and 0.9 the switch timer keeps restarting, so a reversal can only
				// happen after the dial returns to calm.
				dialTime = Time.time;
			}
		}
	}

	private void Complete()
	{
		// Turns the engine off with Complete as the reason, which also clears the buffered on
		// call.
		ServerSetOn(false, PostEngine.Complete);

		networkObject.SendRPC(RPC_CLIENT_SUCCESS, HawkNetworking.RPCRecievers.All);
		// Buffered so players who join later also see the task as completed.
		networkObject.SendRPC(RPC_CLIENT_SET_COMPLETED, true, HawkNetworking.RPCRecievers.All | HawkNetworking.RPCRecievers.Buffer);
	}

	private void Failed(PostEngine postEngineTest)
	{
		ServerSetOn(false, postEngineTest);
		// Re-enables the turn-on button so the test can be retried; Complete does not do this.
		turnOnButton.SetOn(true, true, true);

		if (failedDialogs.Length > 0)
		{
			// Random.Range with ints excludes the upper bound, so the index is 0 to Length-1; it
			// travels as a byte.
			byte failedDialogIndex = (byte)UnityEngine.Random.Range(0, failedDialogs.Length);
			networkObject.SendRPC(RPC_CLIENT_FAILED, HawkNetworking.RPCRecievers.All, failedDialogIndex);
		}
	}

	/// <summary>
	/// Sends the packet at most once per 0.05 s of fixed time, unreliably and to other peers only,
	/// then applies it locally so the server renders the same state.
	/// </summary>
	private void ServerUpdatePacket()
	{
		bool bCanSend = Time.fixedTime - serverUpdatePacketTime >= 0.05f;
		if (!bCanSend)
		{
			return;
		}

		serverUpdatePacketTime = Time.fixedTime;
		networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_PACKET, HawkNetworking.RPCRecievers.Others, updatePacket.SerializeNonAlloc());

		OnUpdatePacketUpdated();
	}

	/// <summary>
	/// Ignored while running and on non-server peers; the server disables the button and starts a
	/// run.
	/// </summary>
	private void OnTurnOnButtonPressed()
	{
		if (bOn)
		{
			return;
		}

		if (!networkObject.IsServer())
		{
			return;
		}

		turnOnButton.SetOn(false, true, true);

		ServerSetOn(true);
	}

	/// <summary>
	/// The server broadcasts ClientSetOn and each receiving peer reacts in its handler. Turning on
	/// is buffered so players who join later also start the engine; turning off carries the
	/// PostEngine reason as a byte and removes the buffered on call.
	/// </summary>
	private void ServerSetOn(bool bOn, PostEngine offPostEngineTest = PostEngine.None)
	{
		if (!networkObject.IsServer())
		{
			return;
		}

		// Compares with the last applied state; a request for that same state is dropped.
		bool bAlreadyInState = this.bOn == bOn;
		if (bAlreadyInState)
		{
			return;
		}

		if (bOn)
		{
			networkObject.SendRPC(RPC_CLIENT_SET_ON, true, HawkNetworking.RPCRecievers.All | HawkNetworking.RPCRecievers.Buffer, bOn);
		}
		else
		{
			networkObject.SendRPC(RPC_CLIENT_SET_ON, HawkNetworking.RPCRecievers.All, bOn, (byte)offPostEngineTest);
			networkObject.ClearBuffered(RPC_CLIENT_SET_ON);
		}
	}

	/// <summary>
	/// Resets temperature and progress, starts the tick loop if it is not running, and cancels any
	/// eased return to zero. It then sets the drift toward cold, refreshes the visuals with force
	/// so the particles match even if the enum states did not change, and starts the engine sound
	/// if none is playing.
	/// </summary>
	private void OnTurnedOn()
	{
		bOn = true;

		updatePacket.temperatureValue = 0.0f;
		updatePacket.engineProgress = 0.0f;

		if (systemUpdateCoroutine == null)
		{
			systemUpdateCoroutine = StartCoroutine(SystemUpdate());
		}

		if (resetSystemCoroutine != null)
		{
			StopCoroutine(resetSystemCoroutine);
			resetSystemCoroutine = null;
		}

		// Each run starts drifting toward cold at 0.4 per second.
		currentDialSpeed = -DialSpeed;

		OnUpdatePacketUpdated(true);

		if (networkObject.IsServer())
		{
			hotStandButton.SetServerInteractable(true);
			coldStandButton.SetServerInteractable(true);
		}

		// Skipped if an instance is still alive, the event path is empty or engineTransform is
		// unassigned.
		bool bCanPlay = !engineInstance.isValid() && !String.IsNullOrEmpty(engineSound) && engineTransform;
		if (bCanPlay)
		{
			engineInstance = WobblySoundRoomManager.CreateInstance(soundRoom, engineSound, 1.0f);
			engineInstance.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(engineTransform.position));
			engineInstance.start();
		}
	}

	/// <summary>
	/// Stops the tick loop, begins the eased return to zero, stops every particle set and darkens
	/// the lights. It also locks the stand buttons on the server and passes the stop reason to the
	/// engine sound before fading it out.
	/// </summary>
	private void OnTurnedOff(PostEngine postEngine)
	{
		bOn = false;

		if (postEngine == PostEngine.TooHot && tooHotFailedParticle)
		{
			tooHotFailedParticle.Play();
		}

		if (systemUpdateCoroutine != null)
		{
			StopCoroutine(systemUpdateCoroutine);
			systemUpdateCoroutine = null;
		}

		if (resetSystemCoroutine == null)
		{
			resetSystemCoroutine = StartCoroutine(ServerResetSystemUpdate());
		}

		SetParticlesPlaying(false, coldEngineParticles);
		SetParticlesPlaying(false, hotEngineParticles);
		SetParticlesPlaying(false, calmEngineParticles);

		SetParticlesPlaying(false, cooldownParticles);
		SetParticlesPlaying(false, heatUpParticles);

		if (fakeHeatCold)
		{
			fakeHeatCold.UpdateLightState(0.0f);
		}

		if (networkObject.IsServer())
		{
			hotStandButton.SetServerInteractable(false);
			coldStandButton.SetServerInteractable(false);
		}

		bool bCanForceStop = engineInstance.isValid();
		if (bCanForceStop)
		{
			// The PostEngine value is passed as a number (None 0, TooCold 1, TooHot 2, Complete
			// 3), so the enum order matters to the sound event.
			engineInstance.setParameterByName("PostEngineTest", (byte)postEngine);
			engineInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, engineInstance);
			// Clearing the handle makes isValid false, so the next OnTurnedOn can create a new
			// instance.
			engineInstance.clearHandle();
		}
	}

	/// <summary>
	/// Waits a second, then plays the chosen failure dialog for players in the cutscene radius; an
	/// out-of-range index skips the dialog but still frees the cutscene slot.
	/// </summary>
	private IEnumerator FailedCutscene(byte failedDialogIndex)
	{
		yield return new WaitForSeconds(1.0f);

		List<PlayerController> bystanders = cutsceneRadius.GetPlayerControllers(true);
		if (failedDialogIndex >= 0 && failedDialogIndex < failedDialogs.Length && failedDialogs.Length > 0)
		{
			yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, bystanders, jellyManCamera, failedDialogs[failedDialogIndex]);
		}

		cutsceneCoroutine = null;
	}

	/// <summary>
	/// Plays the completion sequence locally: frames the shutter and closes it, waits until it
	/// stops plus 1.5 s, runs the conveyor belt's cutscene found by GUID, cuts to the hard-cut
	/// camera, plays the completion dialog and ends the cutscene. Each step is skipped if its
	/// reference is missing, and an unparsable GUID string skips the conveyor step.
	/// </summary>
	private IEnumerator SuccessCutscene()
	{
		List<PlayerController> controllers = cutsceneRadius.GetPlayerControllers(true);
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllers, false);

		if (shutterCamera)
		{
			yield return shutterCamera.SetToCamera(controllers);
		}

		if (shutterDoor)
		{
			shutterDoor.ServerSetShutterOpen(false);
			yield return new WaitUntil(() => !shutterDoor.IsMoving());
			yield return new WaitForSeconds(1.5f);
		}

		if (Guid.TryParse(engineConveyorBeltGUIDStr, out Guid guid))
		{
			GUIDComponent guid_component = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(guid);
			if (guid_component)
			{
				JellyManBasementEngineOutConveyorSystem conveyorBelt = guid_component.GetComponent<JellyManBasementEngineOutConveyorSystem>();
				if (conveyorBelt)
				{
					yield return conveyorBelt.Cutscene(controllers);
				}
			}
		}

		if (jellyManCameraHardCut)
		{
			yield return jellyManCameraHardCut.SetToCamera(controllers);
		}

		if (completeDialog)
		{
			yield return completeDialog.PlayDialogLocally(controllers);
		}

		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, controllers);

		cutsceneCoroutine = null;
	}

	/// <summary>
	/// Dial, progress and lights update even when off, which lets the eased return show the dial
	/// moving back to 0. Particles and the sound parameter update only while on, and particle sets
	/// switch only when their state changes or bForce is set.
	/// </summary>
	private void OnUpdatePacketUpdated(bool bForce = false)
	{
		tempDial.SetDialValue(updatePacket.temperatureValue);
		engineProgress.SetProgress(updatePacket.engineProgress);

		if (fakeHeatCold)
		{
			fakeHeatCold.UpdateLightState(updatePacket.temperatureValue);
		}

		if (bOn)
		{
			bool bEngineTempChanged = previousEngineTemp != updatePacket.engineTemp;
			if (bEngineTempChanged || bForce)
			{
				previousEngineTemp = updatePacket.engineTemp;

				switch (updatePacket.engineTemp)
				{
					case JellyManEngineRoomSystemPacket.EngineTemp.Calm:
						SetParticlesPlaying(false, coldEngineParticles);
						SetParticlesPlaying(false, hotEngineParticles);
						SetParticlesPlaying(true, calmEngineParticles);
						break;
					case JellyManEngineRoomSystemPacket.EngineTemp.Cold:
						SetParticlesPlaying(true, coldEngineParticles);
						SetParticlesPlaying(false, hotEngineParticles);
						SetParticlesPlaying(false, calmEngineParticles);
						break;
					case JellyManEngineRoomSystemPacket.EngineTemp.Hot:
						SetParticlesPlaying(false, coldEngineParticles);
						SetParticlesPlaying(true, hotEngineParticles);
						SetParticlesPlaying(false, calmEngineParticles);
						break;
				}
			}

			bool bEngineTargetTempChanged = previousEngineTempTarget != updatePacket.engineTargetTemp;
			if (bEngineTargetTempChanged || bForce)
			{
				previousEngineTempTarget = updatePacket.engineTargetTemp;

				switch (updatePacket.engineTargetTemp)
				{
					case JellyManEngineRoomSystemPacket.EngineTargetTemp.None:
						SetParticlesPlaying(false, cooldownParticles);
						SetParticlesPlaying(false, heatUpParticles);
						break;
					case JellyManEngineRoomSystemPacket.EngineTargetTemp.Cold:
						SetParticlesPlaying(true, cooldownParticles);
						SetParticlesPlaying(false, heatUpParticles);
						break;
					case JellyManEngineRoomSystemPacket.EngineTargetTemp.Hot:
						SetParticlesPlaying(false, cooldownParticles);
						SetParticlesPlaying(true, heatUpParticles);
						break;
				}
			}

			if (engineInstance.isValid())
			{
				engineInstance.setParameterByName("Temperature", updatePacket.temperatureValue);
			}
		}
	}

	/// <summary>
	/// Starts or stops every non-null particle in the array.
	/// </summary>
	private void SetParticlesPlaying(bool bPlaying, BaseParticle[] particles)
	{
		if (bPlaying)
		{
			for (int i = 0; i < particles.Length; i++)
			{
				if (particles[i])
				{
					particles[i].Play();
				}
			}
		}
		else
		{
			for (int i = 0; i < particles.Length; i++)
			{
				if (particles[i])
				{
					particles[i].Stop();
				}
			}
		}
	}

	public bool IsCompleted()
	{
		return bCompleted;
	}

	/// <summary>
	/// Host-only setter for the completed flag, delivered through the buffered RPC.
	/// </summary>
	private void ClientSetCompleted(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		bCompleted = true;
	}

	private void ClientSuccess(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		// Only one cutscene runs at a time; a success arriving mid-cutscene is dropped.
		if (cutsceneCoroutine == null)
		{
			cutsceneCoroutine = StartCoroutine(SuccessCutscene());
		}
	}

	private void ClientFailed(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		// While a cutscene is running the index is not read and this failure cutscene is dropped.
		if (cutsceneCoroutine == null)
		{
			byte failedDialogIndex = reader.ReadByte();
			cutsceneCoroutine = StartCoroutine(FailedCutscene(failedDialogIndex));
		}
	}

	private void ClientUpdatePacket(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		// The packet is always taken from the host, but visuals update only while on, since each
		// peer eases the dial back itself after shutdown.
		updatePacket.Deserialize(reader.ReadBytesAndSize());

		if (bOn)
		{
			OnUpdatePacketUpdated();
		}
	}

	private void ClientSetOn(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
	{
		if (!info.sender.IsHost)
		{
			return;
		}

		// The off branch reads a second byte, the PostEngine reason, matching ServerSetOn's
		// payload.
		bool bOn = reader.ReadBoolean();

		if (bOn)
		{
			OnTurnedOn();
		}
		else
		{
			PostEngine postEngine = (PostEngine)reader.ReadByte();
			if (postEngine == PostEngine.Complete)
			{
				// The success sting plays only when this peer finds players inside the cutscene
				// radius.
				List<PlayerController> bystanders = cutsceneRadius.GetPlayerControllers(true);
				if (bystanders != null && bystanders.Count > 0 && !String.IsNullOrEmpty(successSound))
				{
					WobblySoundRoomManager.PlayOneShot(soundRoom, successSound, Vector3.zero);
				}
			}

			OnTurnedOff(postEngine);
		}
	}

	/// <summary>
	/// Sent as a byte over the network and to the engine sound, so the values must keep their
	/// order.
	/// </summary>
	private enum PostEngine
	{
		None,
		TooCold,
		TooHot,
		Complete
	}
}
