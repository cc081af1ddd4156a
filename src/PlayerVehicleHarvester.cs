/*
 * Runs a harvester's rotating cutter and the driver controls for it. It hooks into
 * PlayerVehicleRoad's network start, RPC registration and driver-change callbacks, and into the
 * arm's update event. Turning the cutter on or off goes through the server, which broadcasts a
 * buffered RPC so every peer applies the motor, sound and blade collider. Clients only send a
 * request, which the server accepts from the driver's owner. Any driver change or arm update makes
 * the server switch the cutter off, and arm movement also caps top speed. Blade hits harvest crops
 * and trigger a brief harvesting sound cue on every peer.
 */
using UnityEngine;
using FMODUnity;
using HawkNetworking;
using Rewired;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerVehicleRoad))]
public class PlayerVehicleHarvester : MonoBehaviour
{
	private byte RPC_CLIENT_SET_HAVESTER_MACHINE_ON;
	private byte RPC_SERVER_REQUEST_SET_HAVESTER_MACHINE_ON;
	private byte RPC_CLIENT_ON_HARVESTED;

	private const string ToggleArm = "Vehicle_Special_1";
	private const string ToggleHavester = "Vehicle_Special_2";

	[SerializeField]
	[EventRef]
	private string havesterSound = "event:/Vehicles/Farming_Harvester";

	[SerializeField]
	private HarvesterArm harvesterArm;

	[SerializeField]
	private HingeJoint harvesterJoint;

	[SerializeField]
	private ColliderTriggerEvent harvesterBladeCollider;

	private bool bHavesterMachineOn;
	private PlayerVehicleRoad playerVehicleRoad;
	private HawkNetworkObject networkObject;
	private FMOD.Studio.EventInstance havesterSoundInstance;
	private Coroutine harvestingSoundCoroutine;

	private void Awake()
	{
		playerVehicleRoad = GetComponent<PlayerVehicleRoad>();
		if (playerVehicleRoad)
		{
			// Because this is a plain MonoBehaviour, it gets its network object and RPC
			// registration through the road vehicle's callbacks.
			playerVehicleRoad.networkStart.AddCallback(NetworkStart);
			playerVehicleRoad.registerRPCs.AddCallback(RegisterRPCs);
			playerVehicleRoad.onPlayerDriverChanged += OnDriverChanged;
		}

		if (harvesterArm)
		{
			harvesterArm.onHavesterArmUpdated += OnHavesterArmUpdated;
		}

		if (harvesterBladeCollider)
		{
			harvesterBladeCollider.onTriggerEnter.AddListener(OnHarvesterBladeTrigger);
		}

		// The override forces the off branch even though the flag already starts false, so the
		// motor target, sound and blade collider begin in the off state.
		SetHavesterMachineOn_Internal(false, true);
	}

	private void OnDestroy()
	{
		if (havesterSoundInstance.isValid())
		{
			havesterSoundInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			havesterSoundInstance.release();
		}
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		RPC_CLIENT_SET_HAVESTER_MACHINE_ON = networkObject.RegisterRPC(ClientSetHavesterMachneOn);
		RPC_SERVER_REQUEST_SET_HAVESTER_MACHINE_ON = networkObject.RegisterRPC(ServerRequestSetHavesterMachineOn);
		RPC_CLIENT_ON_HARVESTED = networkObject.RegisterRPC(ClientOnHarvested);
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	private void RefreshControling()
	{
		if (playerVehicleRoad)
		{
			var driverController = playerVehicleRoad.GetDriverPlayerController();
			if (driverController && driverController.IsLocal())
			{
				// Removes and re-adds the hints so their labels match the current arm and cutter
				// state; only a local driver gets them.
				OnFinishedControlling(driverController);
				OnStartedControling(driverController);
			}
		}
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		if (previousDriver && previousDriver.IsLocal())
		{
			OnFinishedControlling(previousDriver);
		}
		if (currentDriver && currentDriver.IsLocal())
		{
			OnStartedControling(currentDriver);
		}
		if (networkObject != null && networkObject.IsServer())
		{
			// Every driver change switches the cutter off on the server.
			SetHavesterMachineOn(false);
		}
	}

	private void OnStartedControling(PlayerController driverController)
	{
		var inputHints = driverController.GetPlayerControllerInputHint();
		if (inputHints && harvesterArm)
		{
			bool bRasied = harvesterArm.IsRaising();
			bool bArmIdle = !harvesterArm.IsMoving();

			if (bRasied)
			{
				inputHints.AddHint(this, ToggleArm, "Lower Arm", OnToggleArm_ButtonUpdate);
			}
			else
			{
				inputHints.AddHint(this, ToggleArm, "Raise Arm", OnToggleArm_ButtonUpdate);
			}

			// The cutter toggle is offered only when the arm is raised and has stopped moving.
			if (bRasied && bArmIdle)
			{
				if (bHavesterMachineOn)
				{
					inputHints.AddHint(this, ToggleHavester, "Turn off harvesting", OnToggleHavest_ButtonUpdate);
				}
				else
				{
					inputHints.AddHint(this, ToggleHavester, "Turn on harvesting", OnToggleHavest_ButtonUpdate);
				}
			}
		}
	}

	private void OnFinishedControlling(PlayerController driverController)
	{
		var inputHints = driverController.GetPlayerControllerInputHint();
		if (inputHints)
		{
			inputHints.RemoveHint(this, ToggleArm);
			inputHints.RemoveHint(this, ToggleHavester);
		}
	}

	private void OnHavesterArmUpdated(bool bRasied, bool bMoving)
	{
		RefreshControling();
		if (networkObject != null && networkObject.IsServer())
		{
			SetHavesterMachineOn(false);
		}
		var vehicleMovement = playerVehicleRoad.GetComponent<PlayerVehicleRoadMovement>();
		if (vehicleMovement)
		{
			if (bMoving || bRasied)
			{
				// While the arm is moving or raised, the vehicle is capped at 10 mph; once it is
				// lowered and still, movement is reset.
				vehicleMovement.SetTopSpeedMPH(10f);
			}
			else
			{
				vehicleMovement.Reset();
			}
		}
	}

	private void OnHarvesterBladeTrigger(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		if (harvesterArm)
		{
			var farmCrop = collider.GetComponentElseParent<FarmCrop>();
			if (farmCrop && farmCrop.IsAllowedToHarvest())
			{
				Transform harvestTransform;
				// With a ready arm, the crop is harvested toward the arm's transform; otherwise it
				// is harvested with null.
				if (harvesterArm.ReadyToHarvest(out harvestTransform))
				{
					farmCrop.Harvest(harvestTransform);
				}
				else
				{
					farmCrop.Harvest(null);
				}

				// Broadcast so every peer plays the harvesting cue, not just the one whose trigger
				// fired.
				networkObject.SendRPC(RPC_CLIENT_ON_HARVESTED, RPCRecievers.All);
			}
		}
	}

	private void OnHarvested()
	{
		// Restarting keeps the cue active for 0.1 s after the latest hit when hits come close
		// together.
		if (harvestingSoundCoroutine != null)
		{
			StopCoroutine(harvestingSoundCoroutine);
		}
		harvestingSoundCoroutine = StartCoroutine(OnHarvested_Enumertor());
	}

	private System.Collections.IEnumerator OnHarvested_Enumertor()
	{
		if (havesterSoundInstance.isValid())
		{
			havesterSoundInstance.setParameterByName("IsHarvesting", 1f);
		}
		yield return new WaitForSeconds(0.1f);
		if (havesterSoundInstance.isValid())
		{
			havesterSoundInstance.setParameterByName("IsHarvesting", 0f);
		}
	}

	private void OnToggleArm_ButtonUpdate(InputHintData hintData, Player player)
	{
		if (player.GetButtonDown(hintData.actionName) && harvesterArm)
		{
			harvesterArm.SetArmRaised(!harvesterArm.IsRaising());
		}
	}

	private void OnToggleHavest_ButtonUpdate(InputHintData hintData, Player player)
	{
		if (player.GetButtonDown(hintData.actionName))
		{
			SetHavesterMachineOn(!bHavesterMachineOn);
		}
	}

	private void ClientSetHavesterMachneOn(HawkNetReader reader, HawkRPCInfo info)
	{
		SetHavesterMachineOn_Internal(reader.ReadBoolean());
	}

	private void ServerRequestSetHavesterMachineOn(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer() || !playerVehicleRoad)
		{
			return;
		}
		var driverController = playerVehicleRoad.GetDriverPlayerController();
		// Accepted only from the peer that owns the current driver's network object; requests from
		// other senders are ignored.
		if (driverController && driverController.networkObject.GetOwner() == info.sender)
		{
			SetHavesterMachineOn(reader.ReadBoolean());
		}
	}

	private void ClientOnHarvested(HawkNetReader reader, HawkRPCInfo info)
	{
		OnHarvested();
	}

	public void SetHavesterMachineOn(bool bOn)
	{
		if (networkObject != null)
		{
			if (networkObject.IsServer())
			{
				// AllBuffered, so peers that join later also receive the current on/off state.
				networkObject.SendRPC(RPC_CLIENT_SET_HAVESTER_MACHINE_ON, true, RPCRecievers.AllBuffered, bOn);
			}
			else
			{
				// A non-server peer cannot apply the change itself and asks the server, which
				// rebroadcasts it if accepted.
				networkObject.SendRPC(RPC_SERVER_REQUEST_SET_HAVESTER_MACHINE_ON, RPCRecievers.Server, bOn);
			}
		}
	}

	private void SetHavesterMachineOn_Internal(bool bOn, bool bOverride = false)
	{
		// A request for the state already set does nothing unless bOverride is true.
		if (bHavesterMachineOn == bOn && !bOverride)
		{
			return;
		}
		bHavesterMachineOn = bOn;
		RefreshControling();

		if (harvesterJoint)
		{
			harvesterJoint.useMotor = true;
			var motor = harvesterJoint.motor;
			// The motor always gets force 25000; only the target velocity differs, 400 when on and
			// 0 when off.
			motor.force = 25000f;

			if (bOn)
			{
				motor.targetVelocity = 400f;

				if (!havesterSoundInstance.isValid())
				{
					havesterSoundInstance = RuntimeManager.CreateInstance(havesterSound);
					RuntimeManager.AttachInstanceToGameObject(havesterSoundInstance, harvesterJoint.transform, harvesterJoint.GetComponent<Rigidbody>());
					havesterSoundInstance.start();
				}

				if (harvesterBladeCollider)
				{
					harvesterBladeCollider.gameObject.SetActive(true);
				}
			}
			else
			{
				motor.targetVelocity = 0f;

				if (havesterSoundInstance.isValid())
				{
					// Lets the sound play out through its cue and then releases it; clearing the
					// handle allows a new instance the next time the cutter turns on.
					havesterSoundInstance.triggerCue();
					havesterSoundInstance.release();
					havesterSoundInstance.clearHandle();
				}

				if (harvesterBladeCollider)
				{
					// With the blade collider inactive, no crop triggers arrive while the cutter
					// is off.
					harvesterBladeCollider.gameObject.SetActive(false);
				}
			}

			// JointMotor is a struct, so the edited copy must be assigned back to take effect.
			harvesterJoint.motor = motor;
		}
	}
}
