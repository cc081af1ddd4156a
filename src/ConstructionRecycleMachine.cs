/*
 * Runs a recycling station on the server. Objects entering a deposit trigger are queued, and each
 * accepted one sends a seat through an ordered list of machine stages; each stage is turned on
 * once the seat's move finishes. After the last stage, output items are spawned at spawn points
 * and handed to onResourceSpawned subscribers. The seat then either restarts at stage zero or
 * moves to location 3. Seat animation events call back into this class, so the seat location,
 * currentMachineIndex and bIsProcessing must stay in step. Clients only receive RPCs for sounds,
 * particles, camera zoom and camera focus.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System.Linq;
using System.Linq.Expressions;
using System;
using FMODUnity;

public class ConstructionRecycleMachine : HawkNetworkBehaviour {
	/// <summary>
	/// Number of items spawned per spit-out; prefabs and spawn points are picked by loop index
	/// modulo their array lengths.
	/// </summary>
	public const int OutputCount = 2;

	private byte RPC_CLIENT_SET_CAMERA_ZOOMED;
	private byte RPC_CLIENT_DEPOSITED;
	private byte RPC_CLIENT_ON_ITEMS_SPIT_OUT;
	private byte RPC_CLIENT_SET_SHOW_SPIT_OUT;

	/// <summary>
	/// Invoked on the server after a spit-out with every output object whose spawn callback has
	/// arrived.
	/// </summary>
	public Action<ConstructionRecycleMachine, DynamicObject[]> onResourceSpawned;

	[SerializeField]
	private ActionEnterExitInteract seatActionInteract = null;
	[SerializeField]
	private CameraFocusTransition spitoutCamera = null;

	[SerializeField]
	private ConstructionRecycleMachineType[] machineTypes = null;
	[SerializeField]
	private Animator seatAnimator = null;
	[SerializeField]
	private Animator seatCameraAnimator = null;

	[SerializeField]
	private ColliderTriggerEvent depositTrigger = null;
	[SerializeField, EventRef]
	private string depositWrongSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_WrongObjectIn";
	[SerializeField, EventRef]
	private string depositCorrectSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_RubbleIn";
	[SerializeField]
	private ConveyorBeltPlatform depositConveyorBelt = null;
	[SerializeField]
	private BaseParticle wrongItemParticleInstance = null;
	[SerializeField]
	private SoundRoomData soundRoom = default(SoundRoomData);

	[SerializeField]
	private DynamicObject[] outputPrefabs = null;
	[SerializeField]
	private Transform[] outputSpawns = null;
	[SerializeField, EventRef]
	private string spitOutItemsSound = "event:/Objects/ConstructionJob/Objects_RecyclingMachine_MaterialsOut";

	/// <summary>
	/// Index into machineTypes of the active stage; -1 means no stage is active and the seat
	/// belongs at location 0.
	/// </summary>
	private int currentMachineIndex = -1;
	/// <summary>
	/// Maps each queued object to how many of its colliders are inside the deposit trigger, so an
	/// object with several colliders is queued once and only leaves when all of them have exited.
	/// </summary>
	private Dictionary<DynamicObject, int> readyToBeDeposited = new Dictionary<DynamicObject, int>();

	/// <summary>
	/// True from NextMachine until ResetMachine; while it is set, new deposits wait in the queue.
	/// </summary>
	private bool bIsProcessing;
	/// <summary>
	/// Set while the seat animator moves to a new location; cleared by the animation event that
	/// ends the move.
	/// </summary>
	private bool bPendingSeatMovement;

	protected override void RegisterRPCs(HawkNetworkObject networkObject) {
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_CAMERA_ZOOMED = networkObject.RegisterRPC(ClientSetCameraZoomed);
		RPC_CLIENT_DEPOSITED = networkObject.RegisterRPC(ClientDeposited);
		RPC_CLIENT_ON_ITEMS_SPIT_OUT = networkObject.RegisterRPC(ClientOnItemsSpitOut);
		RPC_CLIENT_SET_SHOW_SPIT_OUT = networkObject.RegisterRPC(ClientSetShowSpitOut);
	}

    protected override void NetworkStart(HawkNetworkObject networkObject) {
        base.NetworkStart(networkObject);

		// Clients disable the seat animator, so its animation events, and with them the stage
		// sequence, run only on the server; the deposit trigger is likewise watched only on the
		// server.
		if (!networkObject.IsServer()) {
			seatAnimator.enabled = false;
			return;
		}

		depositTrigger.onTriggerEnter.AddListener(OnDepositTriggerEnter);
		depositTrigger.onTriggerExit.AddListener(OnDepositTriggerExit);
	}

    protected override void NetworkPost(HawkNetworkObject networkObject) {
        base.NetworkPost(networkObject);
    }

    protected override void OnDestroy() {
        base.OnDestroy();

		// Unhooks destroy callbacks from queued objects that still exist, so they no longer call
		// into this destroyed machine.
		foreach(KeyValuePair<DynamicObject, int> readyEntry in readyToBeDeposited) {
			if(readyEntry.Key) {
				readyEntry.Key.onDestroy.RemoveCallback(OnDepositObjectDestroyed);
			}
		}
    }

	/// <summary>
	/// Animation event at the end of each seat move, with three outcomes chosen by
	/// currentMachineIndex. If the index is inside machineTypes while processing, it turns that
	/// stage on and waits for OnMachineComplete. If it is past the end, it ejects the driver. At -1
	/// the seat is back at the start, so the next queued object is taken. For example, with three
	/// stages, the index 3 set by OnMachineComplete lands in the eject branch.
	/// </summary>
	public void AnimationEvent_FinishedSeatMovement() {
		bPendingSeatMovement = false;
		if (currentMachineIndex >= 0) {
			if (currentMachineIndex < machineTypes.Length) {
				if (bIsProcessing) {
					ConstructionRecycleMachineType machineType = machineTypes[currentMachineIndex];
					if (machineType) {
						machineType.TurnOn(OnMachineComplete);
					}
				}
			} else {
				// The eject work is deferred to a fixed update through MainThreadManager.
				MainThreadManager.Run(delegate () {
					if (seatActionInteract) {
						PlayerSeat playerSeat = seatActionInteract.GetDriversSeat();
						if (playerSeat) {
							PlayerController occupier = playerSeat.GetOccupier();
							if (occupier) {
								// After the exit request, one fixed step passes before the
								// character is ragdolled, moved to the seat exit and pushed
								// forward plus five times upward. The coroutine is only started
								// while the object is active, since Unity does not run coroutines
								// on inactive objects.
								seatActionInteract.RequestExit(occupier);

								if (gameObject.activeInHierarchy) {
									StartCoroutine(Delay());
									IEnumerator Delay() {
										yield return new WaitForFixedUpdate();

										if(occupier != null) {
											PlayerCharacter playerCharacter = occupier.GetPlayerCharacter();
											if (playerCharacter) {
												RagdollController ragdollController = playerCharacter.GetRagdollController();
												if (ragdollController) {
													ragdollController.Ragdoll();
												}

												Transform exitTransform = playerSeat.GetSeatExitTransform();
												if (exitTransform) {
													playerCharacter.SetPlayerPositionAndRotation(exitTransform.position, exitTransform.rotation, false);

													PlayerBody playerBody = playerCharacter.GetPlayerBody();
													if (playerBody) {
														playerBody.SetRagdollVelocity(exitTransform.forward + exitTransform.up * 5f);
													}
												}
											}
										}
									}
								}
							}
						}
						// Clears the stage, sends the seat back to location 0 and ends processing,
						// whether or not a driver was found.
						ResetMachine();
					}
				} , UpdateMode.Fixed);
			}
		} else {
			OnDepositReady();
		}
	}

	public void AnimationEvent_ZoomOutCamera() {
		if (networkObject == null || !networkObject.IsServer()) { return; }

		// Server-only; all peers receive the zoom state and apply it to the seat camera animator.
		networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_ZOOMED, RPCRecievers.All, false);
	}

	public void AnimationEvent_ZoomInCamera() {
		if (networkObject == null || !networkObject.IsServer()) { return; }

		networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_ZOOMED, RPCRecievers.All, true);
	}

	private void OnDepositTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider) {
		DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
		if (dynamicObject && dynamicObject.gameObject.activeInHierarchy) {
			//Check if already exists in deposit list
			if (readyToBeDeposited.ContainsKey(dynamicObject)) {
				// An extra collider of an already-queued object only raises its count.
				readyToBeDeposited[dynamicObject]++;
				return;
			}

			//Add to deposit list
			dynamicObject.onDestroy.AddCallback(OnDepositObjectDestroyed);
			readyToBeDeposited.Add(dynamicObject, 1);

			//If first one in list, conveyor should do something?
			if(readyToBeDeposited.Count == 1) {
				// Only the first arrival starts processing; later ones wait until the seat returns
				// to location 0 with the index at -1.
				OnDepositReady();
			}
		}
	}

	private void OnDepositTriggerExit(ColliderTriggerEvent triggerEvent, Collider collider) {
		DynamicObject dynamicObject = collider.GetComponentElseParent<DynamicObject>();
		if (dynamicObject && readyToBeDeposited.ContainsKey(dynamicObject)) {
			//Decrement trigger count
			readyToBeDeposited[dynamicObject]--;
			// Example: an object with two colliders inside has count 2; one exit leaves 1 and
			// keeps it queued, and the second exit removes it.
			if (readyToBeDeposited[dynamicObject] > 0) {
				return;
			}

			//Remove from deposit list
			dynamicObject.onDestroy.RemoveCallback(OnDepositObjectDestroyed);
			readyToBeDeposited.Remove(dynamicObject);

			//If no objects left, conveyor should do something?
			if (readyToBeDeposited.Count == 0) {
				// An empty queue restarts the deposit conveyor.
				OnDepositNotReady();
			}
		}
	}

	private void OnDepositObjectDestroyed(HawkNetworkBehaviour networkBehaviour) {
		DynamicObject dynamicObject = networkBehaviour as DynamicObject;
		// A destroyed object is dropped regardless of its collider count.
		if (dynamicObject) {
			//Remove from deposit list
			readyToBeDeposited.Remove(dynamicObject);

			//If no objects left, conveyor should do something?
			if (readyToBeDeposited.Count == 0) {
				OnDepositNotReady();
			}
		}
	}

	/// <summary>
	/// Consumes the first queued object when idle: it is removed and deactivated. If it has a
	/// ConstructionRecycleDynamicObject, a correct result is broadcast and the next stage starts.
	/// If not, the method recurses to the following object, and the wrong result is broadcast only
	/// when the queue is empty after a rejected object. Either way, the consumed object's network
	/// object is destroyed.
	/// </summary>
	private void OnDepositReady() {
		if (!bIsProcessing && readyToBeDeposited.Count > 0) {
			//Get first object ready to deploy
			KeyValuePair<DynamicObject, int> readyEntry = readyToBeDeposited.First();
			if (readyEntry.Key) {
				readyToBeDeposited.Remove(readyEntry.Key);
				readyEntry.Key.gameObject.SetActive(false);

				//Call DynamicObject's Deposit and count result
				ConstructionRecycleDynamicObject constructionRecycleDynamicObject = readyEntry.Key.GetComponent<ConstructionRecycleDynamicObject>();
				if (constructionRecycleDynamicObject) {
					constructionRecycleDynamicObject.Deposited(this);
					networkObject.SendRPC(RPC_CLIENT_DEPOSITED, RPCRecievers.All, true);

					//Move to next machine
					NextMachine();
				} else {
					//Try again on next object
					if(readyToBeDeposited.Count > 0) {
						OnDepositReady();
					} else {
						networkObject.SendRPC(RPC_CLIENT_DEPOSITED, RPCRecievers.All, false);
					}
				}

				readyEntry.Key.networkObject.Destroy();
				return;
			}
		}

		//Stop conveyor while objects are waiting
		if (readyToBeDeposited.Count > 0 && depositConveyorBelt) {
			// Reached while processing is under way or when the first key no longer exists; the
			// deposit conveyor stops while anything remains queued.
			depositConveyorBelt.SetIsOn(false);
		}
	}

	private void OnDepositNotReady() {
		//Continue conveyor?
		if (depositConveyorBelt) {
			depositConveyorBelt.SetIsOn(true);
		}
	}

	/// <summary>
	/// Returns early with no stages, or while a seat move is pending, since that move's finishing
	/// event acts on the current index. Otherwise it resets the current stage and advances the
	/// index with wraparound (-1 becomes 0, and the last index becomes 0). It then starts the seat
	/// toward the new stage's seat location.
	/// </summary>
	private void NextMachine() {
		if (machineTypes.Length <= 0) { return; }

		//If seat is moving wait until its done
		if (bPendingSeatMovement) { return; }


		//Turn off existing machine
		bIsProcessing = true;
		if (currentMachineIndex >= 0) {
			ConstructionRecycleMachineType machineType = machineTypes[currentMachineIndex];
			if (machineType) {
				machineType.ResetMachine();
			}
		}

		//Increment machine count
		currentMachineIndex++;
		if (currentMachineIndex >= machineTypes.Length) {
			//Reset machine count
			currentMachineIndex = 0;
		}

		//Start next machine
		ConstructionRecycleMachineType nextMachineType = machineTypes[currentMachineIndex];
		if (nextMachineType) {
			//Move seat
			if (SetSeatLocation(nextMachineType.GetSeatLocation())) {
				bPendingSeatMovement = true;
			} else {
				// SetSeatLocation returned false because the seat is already there, so the arrival
				// is handled directly rather than waiting for an animation event.
				AnimationEvent_FinishedSeatMovement();
			}
		}
	}

	/// <summary>
	/// Callback from a stage's TurnOn; stages before the last simply advance. After the last stage,
	/// the server zooms the camera out and spits out resources. With an empty queue, the index and
	/// seat then go to 3, which with three or fewer stages leads
	/// AnimationEvent_FinishedSeatMovement into its eject branch. With objects still queued,
	/// ResetMachine sets the index to -1, so the seat's return to 0 makes that event take the next
	/// object.
	/// </summary>
	private void OnMachineComplete(ConstructionRecycleMachineType machineType) {
		//If last machine and is server
		if(currentMachineIndex == machineTypes.Length - 1 && networkObject.IsServer()) {
			//If no more items
			if (readyToBeDeposited.Count == 0) {
				//Spit out items
				AnimationEvent_ZoomOutCamera();
				StartCoroutine(SpitOutResources(delegate () {
					//Trigger last seat event
					currentMachineIndex = 3;
					SetSeatLocation(3);
				}));
			} else {
				//Spit out items
				AnimationEvent_ZoomOutCamera();
				StartCoroutine(SpitOutResources(delegate () {
					//Reset machines
					currentMachineIndex = 0;
					SetSeatLocation(0);
					ResetMachine();
				}));
			}
		} else {
			NextMachine();
		}
	}

	/// <summary>
	/// Server coroutine. If either the prefab array or the spawn array is empty, it ends at once
	/// without calling onComplete. Otherwise the driver's client switches to the spit-out camera
	/// and the transition time elapses, then OutputCount objects are spawned. After at least one
	/// second and all spawn callbacks, the driver's camera is restored, onResourceSpawned fires and
	/// onComplete runs.
	/// </summary>
	private IEnumerator SpitOutResources(Action onComplete) {
		if(outputPrefabs == null || outputSpawns == null || outputSpawns.Length == 0 || outputPrefabs.Length == 0) { yield break; }

		PlayerController driverController = seatActionInteract.GetDriverController();
		if (driverController) {
			networkObject.SendRPC(RPC_CLIENT_SET_SHOW_SPIT_OUT, driverController.networkObject.GetOwner(), true);
		}

		yield return new WaitForSeconds(spitoutCamera.GetDuration());

		int pendingSpawnCount = 0;
		List<DynamicObject> spawnedObjects = new List<DynamicObject>();
		for (int i = 0; i < OutputCount; i++) {
			// With one prefab and two spawn points, i = 0 and i = 1 both use prefab 0, at spawn
			// points 0 and 1.
			DynamicObject outputPrefab = outputPrefabs[i % outputPrefabs.Length];
			Transform outputSpawn = outputSpawns[i % outputSpawns.Length];
			if (outputSpawn && outputPrefab) {
				//Spawn dynamic object
				NetworkPrefab.SpawnNetworkPrefab(outputPrefab.gameObject, delegate (HawkNetworkBehaviour networkBehaviour) {
					pendingSpawnCount--;
					DynamicObject dynamicObject = networkBehaviour as DynamicObject;
					if (dynamicObject) {
						spawnedObjects.Add(dynamicObject);
					}
				}, outputSpawn.position, outputSpawn.rotation);
				// The count is raised after the spawn call; if the callback runs synchronously,
				// the count dips to -1 and returns to 0, which the <= 0 check below still treats
				// as done.
				pendingSpawnCount++;
			}
		}

		networkObject.SendRPC(RPC_CLIENT_ON_ITEMS_SPIT_OUT, RPCRecievers.All);

		yield return new WaitForSeconds(1f);

		//Wait until all items are spawned in
		yield return new WaitUntil(delegate () {
			return pendingSpawnCount <= 0;
		});

		// The driver is looked up again because the seat may have changed hands during the waits.
		driverController = seatActionInteract.GetDriverController();
		if(driverController) {
			networkObject.SendRPC(RPC_CLIENT_SET_SHOW_SPIT_OUT, driverController.networkObject.GetOwner(), false);
		}
		
		onResourceSpawned?.Invoke(this, spawnedObjects.ToArray());

		onComplete?.Invoke();
	}

	/// <summary>
	/// Resets the active stage if the index is valid, returns the index to -1 and the seat to
	/// location 0, and ends processing so the next deposit can start.
	/// </summary>
	public void ResetMachine() {
		if(currentMachineIndex >=0 && currentMachineIndex < machineTypes.Length) {
			ConstructionRecycleMachineType machineType = machineTypes[currentMachineIndex];
			if (machineType) {
				machineType.ResetMachine();
			}
		}
		currentMachineIndex = -1;
		SetSeatLocation(0);

		bIsProcessing = false;
	}

    private void ClientSetShowSpitOut(HawkNetReader reader, HawkRPCInfo info) {
		bool bShow = reader.ReadBoolean();

		// Only the local driver's client changes camera focus: to the spit-out camera when shown,
		// and back to the seat's own camera focus otherwise.
		if(seatActionInteract && seatActionInteract.GetDriverController()) {
			PlayerController driverController = seatActionInteract.GetDriverController();
			if (driverController.IsLocal()) {
				if (bShow) {
					driverController.SetOwnerCameraFocus(spitoutCamera, true);
				} else {
					driverController.SetOwnerCameraFocus(seatActionInteract.GetCameraFocus(), true);
				}
			}
		}
	}

	private void ClientOnItemsSpitOut(HawkNetReader reader, HawkRPCInfo info) {
		// Plays at the first spawn point's position.
		if (!string.IsNullOrEmpty(spitOutItemsSound) && outputSpawns.Length > 0 && outputSpawns[0]) {
			RuntimeManager.PlayOneShot(spitOutItemsSound, outputSpawns[0].position);
		}
    }

    private void ClientDeposited(HawkNetReader reader, HawkRPCInfo info) {
		// Only messages from the host are honoured.
		if (!info.sender.IsHost) { return; }

		bool bCorrect = reader.ReadBoolean();
		// True means the object was accepted; false plays the wrong-item sound and particle
		// instead.
		if (bCorrect) {
			if (!string.IsNullOrEmpty(depositCorrectSound)) {
				WobblySoundRoomManager.PlayOneShot(soundRoom, depositCorrectSound, transform.position);
			}
		} else {
			//Play particle
			if (!string.IsNullOrEmpty(depositWrongSound)) {
				WobblySoundRoomManager.PlayOneShot(soundRoom, depositWrongSound, transform.position);
			}
			if (wrongItemParticleInstance) {
				wrongItemParticleInstance.Play();
			}
		}
    }

    private void ClientSetCameraZoomed(HawkNetReader reader, HawkRPCInfo info) {
		if (!info.sender.IsHost) { return; }

		if (seatCameraAnimator) {
			bool bCameraZoomed = reader.ReadBoolean();
			seatCameraAnimator.SetBool("bCameraZoomed", bCameraZoomed);
		}
    }

	/// <summary>
	/// Returns false without touching the animator when it already holds this location, which tells
	/// NextMachine that no seat move will follow.
	/// </summary>
	private bool SetSeatLocation(int location) {
		if(seatAnimator.GetInteger("Location") == location) { return false; }

		seatAnimator.SetInteger("Location", location);
		return true;
	}

	public ActionEnterExitInteract GetSeat() {
		return seatActionInteract;
	}
}
