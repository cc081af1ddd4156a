/*
 * Tilts a dump truck's bed from the driver's hold-to-raise and hold-to-lower input. The local
 * driver's input hints pick a mode and send it by RPC. ServerSetMode accepts the mode only from
 * the host or from the owner of the current driver. It then runs a fixed-step coroutine that turns
 * the ConfigurableJoint's target rotation toward the joint's high or low angular limit until the
 * mode returns to None. The coroutine sends a start and a stop RPC so clients start the mechanism
 * sound and later hand it back to the vehicle sound component.
 */
using System.Collections;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;

public class DumpTruck : HawkNetworkSubBehaviour
{
	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetMoving));
		this.RPC_SERVER_SET_MODE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerSetMode));
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		PlayerVehicle playerVehicle = base.GetComponent<PlayerVehicle>();
		playerVehicle.onPlayerDriverChanged += this.OnPlayerDriverChanged;
		// A driver may already be seated before the network starts, so the change handler is run
		// by hand with no previous driver.
		if (playerVehicle.GetDriverPlayerController())
		{
			this.OnPlayerDriverChanged(null, null, playerVehicle.GetDriverPlayerController());
		}
		this.vehicleSound = base.GetComponent<PlayerVehicleSound>();
	}

	private void OnDestroy()
	{
		// Hints were only ever added for a local driver, so only a local driver has any to remove.
		if (this.currentDriver && this.currentDriver.IsLocal())
		{
			this.StopControlling(this.currentDriver);
		}
		// Stops at once, releases and clears the handle so the instance is freed and isValid reads
		// false afterwards.
		if (this.dumpSoundInstance.isValid())
		{
			this.dumpSoundInstance.stop(STOP_MODE.IMMEDIATE);
			this.dumpSoundInstance.release();
			this.dumpSoundInstance.clearHandle();
		}
	}

	private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		// Stored first so that ClientDriverSetMode, called from the hint callbacks, already checks
		// against the new driver.
		this.currentDriver = currentDriver;
		if (previousDriver && previousDriver.IsLocal())
		{
			this.StopControlling(previousDriver);
		}
		if (currentDriver && currentDriver.IsLocal())
		{
			this.StartControlling(currentDriver);
		}
	}

	private void StartControlling(PlayerController localController)
	{
		if (localController)
		{
			PlayerControllerInputHint playerControllerInputHint = localController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				// The hints call OnRaiseInput and OnLowerInput with the player, and those read the
				// button state on each call.
				playerControllerInputHint.AddHint(this, "Vehicle_Special_1", "Raise", new InputHintAction(this.OnRaiseInput), 0, false);
				playerControllerInputHint.AddHint(this, "Vehicle_Special_3", "Lower", new InputHintAction(this.OnLowerInput), 0, false);
			}
		}
	}

	private void OnRaiseInput(InputHintData hintData, Player player)
	{
		// A press changes the mode only from None, so holding Lower and then pressing Raise does
		// nothing. Releasing clears the mode only if it is still Raise.
		if (player.GetButton(hintData.actionName))
		{
			if (this.currentMode == DumpTruck.DumpTruckMode.None)
			{
				this.ClientDriverSetMode(DumpTruck.DumpTruckMode.Raise);
				return;
			}
		}
		else if (this.currentMode == DumpTruck.DumpTruckMode.Raise)
		{
			this.ClientDriverSetMode(DumpTruck.DumpTruckMode.None);
		}
	}

	private void OnLowerInput(InputHintData hintData, Player player)
	{
		if (player.GetButton(hintData.actionName))
		{
			if (this.currentMode == DumpTruck.DumpTruckMode.None)
			{
				this.ClientDriverSetMode(DumpTruck.DumpTruckMode.Lower);
				return;
			}
		}
		else if (this.currentMode == DumpTruck.DumpTruckMode.Lower)
		{
			this.ClientDriverSetMode(DumpTruck.DumpTruckMode.None);
		}
	}

	private void StopControlling(PlayerController localController)
	{
		if (localController)
		{
			PlayerControllerInputHint playerControllerInputHint = localController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				playerControllerInputHint.RemoveHint(this, "Vehicle_Special_1");
				playerControllerInputHint.RemoveHint(this, "Vehicle_Special_3");
			}
		}
	}

	private IEnumerator ServerCurrentMode()
	{
		// One wait object is reused for every step of the loop.
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_MOVING, RPCRecievers.AllClients, new object[]
		{
			true
		});
		while (this.currentMode != DumpTruck.DumpTruckMode.None)
		{
			yield return fixedUpdate;
			// Raise aims at the joint's high X limit and Lower at its low X limit. At 50 degrees
			// per second with a 0.02 s fixed step, each step moves 1 degree. MoveTowardsAngle
			// handles eulerAngles wrapping past 360.
			float targetAngle = (this.currentMode == DumpTruck.DumpTruckMode.Raise) ? this.dumpJoint.highAngularXLimit.limit : this.dumpJoint.lowAngularXLimit.limit;
			Vector3 targetEulers = this.dumpJoint.targetRotation.eulerAngles;
			targetEulers.x = Mathf.MoveTowardsAngle(targetEulers.x, targetAngle, Time.fixedDeltaTime * 50f);
			this.dumpJoint.targetRotation = Quaternion.Euler(targetEulers);
		}
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_MOVING, RPCRecievers.AllClients, new object[]
		{
			false
		});
		// Cleared so the next non-None mode can start a fresh coroutine.
		this.serverCurrentModeCoroutine = null;
		yield break;
	}

	private void ServerSetMode(HawkNetReader reader, HawkRPCInfo info)
	{
		// Drops the request unless it comes from the host or from the owner of the current
		// driver's network object.
		if (!info.sender.IsHost && (!this.currentDriver || this.currentDriver.networkObject.GetOwner() != info.sender))
		{
			return;
		}
		this.currentMode = (DumpTruck.DumpTruckMode)reader.ReadByte();
		// A coroutine that is already running reads currentMode on each step, so a new mode only
		// retargets it. StartCoroutine also needs an active object.
		if (base.gameObject.activeInHierarchy && this.serverCurrentModeCoroutine == null && this.currentMode != DumpTruck.DumpTruckMode.None)
		{
			this.serverCurrentModeCoroutine = base.StartCoroutine(this.ServerCurrentMode());
		}
	}

	private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only the host may start or stop the moving state.
		if (!info.sender.IsHost)
		{
			return;
		}
		this.SetMoving_Internal(reader.ReadBoolean());
	}

	private void ClientDriverSetMode(DumpTruck.DumpTruckMode currentMode)
	{
		// The hint callbacks can fire again with the same mode, and this stops it from being sent
		// twice.
		if (this.currentMode == currentMode)
		{
			return;
		}
		if (this.currentDriver && this.currentDriver.IsLocal())
		{
			// Set locally before sending, so the next input callback sees the new mode at once.
			this.currentMode = currentMode;
			this.networkObject.SendRPC(this.RPC_SERVER_SET_MODE, RPCRecievers.All, new object[]
			{
				(byte)currentMode
			});
		}
	}

	private void SetMoving_Internal(bool bMoving)
	{
		// Repeated start or stop messages are ignored, so a second sound is never created.
		if (this.bMoving == bMoving)
		{
			return;
		}
		this.bMoving = bMoving;
		if (bMoving)
		{
			if (!this.dumpSoundInstance.isValid())
			{
				this.dumpSoundInstance = this.vehicleSound.CreateAudioEvent(this.dumpSound, true, true, true);
				this.dumpSoundInstance.start();
				return;
			}
		}
		else if (this.dumpSoundInstance.isValid())
		{
			// The vehicle sound component takes the instance for its closing cue before the handle
			// is released and cleared.
			this.vehicleSound.DestroyAudioEvent_TriggerCue(this.dumpSoundInstance);
			this.dumpSoundInstance.release();
			this.dumpSoundInstance.clearHandle();
		}
	}

	private byte RPC_CLIENT_SET_MOVING;

	private byte RPC_SERVER_SET_MODE;

	/// <summary>
	/// Same action names as the literals passed to AddHint and RemoveHint.
	/// </summary>
	private const string Rewired_Up = "Vehicle_Special_1";

	private const string Rewired_Down = "Vehicle_Special_3";

	/// <summary>
	/// Its high and low angular X limits are the end points of the bed's tilt.
	/// </summary>
	[SerializeField]
	private ConfigurableJoint dumpJoint;

	[SerializeField]
	[EventRef]
	private string dumpSound = "event:/Vehicles/DumpTruck_Mechanism";

	private PlayerController currentDriver;

	private PlayerVehicleSound vehicleSound;

	private bool bMoving;

	private DumpTruck.DumpTruckMode currentMode;

	/// <summary>
	/// Non-null while the tilt coroutine runs, which keeps a second one from starting.
	/// </summary>
	private Coroutine serverCurrentModeCoroutine;

	private EventInstance dumpSoundInstance;

	private enum DumpTruckMode
	{
		None,
		Raise,
		Lower
	}
}
