/*
 * A crushing stage for the recycling machine. When it is turned on, the server carries the rubble
 * along a conveyor to the crusher and marks it ready to smash; that state is replicated to owners
 * and reflected in the driver's UI. While the rubble is ready, the driver's client polls the crush
 * button and asks the server to smash. The server checks that the sender is the driver and
 * broadcasts a crusher animation whose Crush event advances the rubble on the server. Once the
 * rubble reports its last step, it is moved to the end point and the stage turns itself off.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Rewired;

public class ConstructionRecycleMachineCrusher : ConstructionRecycleMachineType {
	//Const
	private const string Rewired_CrushButton = "Jump";

	//RPC
	private byte RPC_CLIENT_SET_RUBBLE_READY_TO_SMASH;
	private byte RPC_SERVER_SMASH;
	private byte RPC_CLIENT_SMASH;

	[SerializeField]
	private ConstructionRecycleMachineCrusher_Rubble rubble = null;
	[SerializeField]
	private Transform rubbleStartTransform = null, rubbleCrusherTransform = null, rubbleEndTransform = null;
	[SerializeField]
	private ConveyorBeltPlatform conveyorBelt = null;
	[SerializeField]
	private Animator crusherAnimator = null;
	[SerializeField]
	private CameraShakeSettings shakeSettings = null;
	[SerializeField]
	private PlayerControllersRadius shakeRadius = null;
	[SerializeField]
	private BaseParticle crushParticlePrefab = null;

	private UIConstructionRecycleMachine uiConstruction;

	/// <summary>
	/// The single running rubble move; cleared when MoveRubble finishes or OnTurnOff stops it.
	/// </summary>
	private Coroutine rubbleCoroutine = null;
	/// <summary>
	/// The running input-polling coroutine, started and stopped only by CheckUI.
	/// </summary>
	private Coroutine playerInputCoroutine = null;

	private bool bReadyToSmash = false;

	public override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);

		RPC_CLIENT_SET_RUBBLE_READY_TO_SMASH = networkObject.RegisterRPC(ClientSetRubbleReadyToSmash);
		RPC_SERVER_SMASH = networkObject.RegisterRPC(ServerSmash);
		RPC_CLIENT_SMASH = networkObject.RegisterRPC(ClientSmash);
	}

	public override void NetworkStart(HawkNetworkObject networkObject) {
		base.NetworkStart(networkObject);

		//Hide rubble at start
		rubble.gameObject.SetActive(false);
	}

	/// <summary>
	/// Runs on every peer that plays the crusher animation. Only the server advances the rubble,
	/// and when Smash reports the last step it clears readiness. If no move is running, it then
	/// carries the rubble to the end point before turning off. The particle, button prompt and
	/// camera shake play locally.
	/// </summary>
	public void AnimationEvent_Crush() {
		if (networkObject != null && networkObject.IsServer()) {
			//Make rubble smaller
			if (rubble.Smash()) {
				SetReadyToSmash(false);

				if (rubbleCoroutine == null) {
					rubbleCoroutine = StartCoroutine(MoveRubble(rubbleEndTransform, delegate () {
						TurnOff();
					}));
				}
			}
		}

		//Do poof particle
		if (crushParticlePrefab) {
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(crushParticlePrefab, rubbleCrusherTransform.position, rubbleCrusherTransform.rotation);
		}

		if (uiConstruction) {
			uiConstruction.ShowButtonPrompt(Rewired_CrushButton);
		}

		CheckUI();

		//Shake camera of all nearby players
		if (shakeRadius) {
			List<PlayerController> playerControllers = shakeRadius.GetPlayerControllers(false);
			for (int i = 0; i < playerControllers.Count; i++) {
				playerControllers[i].ShakeCamera(shakeSettings);
			}
		}
	}

	protected override void OnTurnOn() {
		base.OnTurnOn();

		//Show rubble and reset at start
		if (rubble && rubbleStartTransform) {
			rubble.gameObject.SetActive(true);
			rubble.transform.SetPositionAndRotation(rubbleStartTransform.position, rubbleStartTransform.rotation);
			rubble.ResetRubble();
		}

		// Only the server moves the rubble; readiness is cleared first and set again only when the
		// rubble reaches the crusher.
		if(networkObject.IsServer() && rubbleCoroutine == null) {
			SetReadyToSmash(false);

			rubbleCoroutine = StartCoroutine(MoveRubble(rubbleCrusherTransform, delegate () {
				SetReadyToSmash(true);
			}));
		}
	}

	/// <summary>
	/// Each frame, moves the rubble toward endLocation at the conveyor's current speed. It finishes
	/// when the squared distance is at most 0.005 (about 0.07 units) and then snaps to the end. The
	/// belt runs only during the move.
	/// </summary>
	private IEnumerator MoveRubble(Transform endLocation, System.Action onComplete = null) {
		bool bComplete = false;

		//Start conveyor belt
		if (conveyorBelt) {
			conveyorBelt.SetIsOn(true);
		}

		SetReadyToSmash(false);

		//Move rubble until it hits the end point
		while(!bComplete) {
			yield return null;

			Vector3 direction = endLocation.transform.position - rubble.transform.position;
			rubble.transform.position += direction.normalized * conveyorBelt.GetCurrentSpeed() * Time.deltaTime;

			bComplete = direction.sqrMagnitude <= 0.005f;
		}
		rubble.transform.position = endLocation.transform.position;

		//End conveyor belt
		if (conveyorBelt) {
			conveyorBelt.SetIsOn(false);
		}

		onComplete?.Invoke();

		//Finish Corotuine
		rubbleCoroutine = null;
	}

	protected override void OnUIReady(UIElement ui) {
		base.OnUIReady(ui);

		uiConstruction = ui as UIConstructionRecycleMachine;
		CheckUI();
	}

	/// <summary>
	/// Shows or hides the UI according to readiness and updates the progress bar. While the rubble
	/// is ready and a UI exists, it keeps one input-polling coroutine running; otherwise it stops
	/// that coroutine.
	/// </summary>
	private void CheckUI() {
		if (uiConstruction) {
			if (bReadyToSmash) {
				uiConstruction.Show();
			} else {
				uiConstruction.Hide();
			}

			uiConstruction.SetProgressValue(rubble.GetSmashProgress());
		}

		if (uiConstruction && bReadyToSmash) {
			uiConstruction.ShowButtonPrompt(Rewired_CrushButton);

			if (playerInputCoroutine == null) {
				playerInputCoroutine = StartCoroutine(CheckInput());
			}
		} else {
			if(playerInputCoroutine != null) {
				StopCoroutine(playerInputCoroutine);
				playerInputCoroutine = null;
			}
		}
	}

	/// <summary>
	/// Polls every frame and sends a smash request when the driver presses the crush button with
	/// gameplay input enabled and the prompt showing. Hiding the prompt stops repeat requests until
	/// the prompt is shown again.
	/// </summary>
	private IEnumerator CheckInput() {
		while (true) {
			yield return null;

			if (uiConstruction && uiConstruction.IsShowingButtonPrompt()) {
				PlayerController driverController = GetDriverController();
				if (driverController) {
					PlayerControllerInputManager inputManager = driverController.GetPlayerControllerInputManager();
					if (inputManager) {
						if (inputManager.IsGameplayInputEnabled()) {
							Rewired.Player player = inputManager.GetRewiredPlayer();
							if(player != null) {
								if (player.GetButtonDown(Rewired_CrushButton)) {
									uiConstruction.HideButtonPrompt();
									networkObject.SendRPC(RPC_SERVER_SMASH);
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Stops any rubble move, clears readiness on the server and hides the rubble.
	/// </summary>
	protected override void OnTurnOff() {
		base.OnTurnOff();

		if (rubbleCoroutine != null) {
			StopCoroutine(rubbleCoroutine);
			rubbleCoroutine = null;
		}

		if (networkObject.IsServer()) {
			SetReadyToSmash(false);
		}

		if (rubble) {
			rubble.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// Ignores the request unless the sender owns the current driver and the stage is on.
	/// </summary>
	private void ServerSmash(HawkNetReader reader, HawkRPCInfo info) {
		PlayerController driverController = GetDriverController();
		if (!driverController || driverController.networkObject.GetOwner() != info.sender) return;

		if (!IsOn()) { return; }

		networkObject.SendRPC(RPC_CLIENT_SMASH, RPCRecievers.All);
	}

	private void ClientSmash(HawkNetReader reader, HawkRPCInfo info) {
		// Only messages from the host are accepted.
		if (!info.sender.IsHost) { return; }

		if (crusherAnimator) {
			crusherAnimator.SetTrigger("tCrush");
		}

		CheckUI();
    }

    private void ClientSetRubbleReadyToSmash(HawkNetReader reader, HawkRPCInfo info) {
		if (!info.sender.IsHost) { return; }

		bool bReadyToSmash = reader.ReadBoolean();
		SetReadyToSmash_Internal(bReadyToSmash);
    }

    /// <summary>
    /// Does nothing when the value is unchanged or when not on the server; otherwise sends the
    /// value to owners and applies it locally.
    /// </summary>
    private void SetReadyToSmash(bool bReadyToSmash) {
		if (this.bReadyToSmash == bReadyToSmash) { return; }

		if (networkObject == null || !networkObject.IsServer()) { return; }

		networkObject.SendRPC(RPC_CLIENT_SET_RUBBLE_READY_TO_SMASH, true, RPCRecievers.Owners, bReadyToSmash);
		SetReadyToSmash_Internal(bReadyToSmash);
	}

	private void SetReadyToSmash_Internal(bool bReadyToSmash) {
		this.bReadyToSmash = bReadyToSmash;
		CheckUI();
	}
}
