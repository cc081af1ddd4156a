using System.Collections;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using Rewired;
using UnityEngine;

// Token: 0x020005B1 RID: 1457
public class DumpTruck : HawkNetworkSubBehaviour
{
	// Token: 0x06001CD2 RID: 7378 RVA: 0x0005E578 File Offset: 0x0005C778
	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_SET_MOVING = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetMoving));
		this.RPC_SERVER_SET_MODE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerSetMode));
	}

	// Token: 0x06001CD3 RID: 7379 RVA: 0x0005E5B8 File Offset: 0x0005C7B8
	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		PlayerVehicle playerVehicle = base.GetComponent<PlayerVehicle>();
		playerVehicle.onPlayerDriverChanged += this.OnPlayerDriverChanged;
		// A driver already seated before network start gets the same setup a driver change would
		// give.
		if (playerVehicle.GetDriverPlayerController())
		{
			this.OnPlayerDriverChanged(null, null, playerVehicle.GetDriverPlayerController());
		}
		this.vehicleSound = base.GetComponent<PlayerVehicleSound>();
	}

	// Token: 0x06001CD4 RID: 7380 RVA: 0x0005E60C File Offset: 0x0005C80C
	private void OnDestroy()
	{
		// Hints were added only for a local driver, so only that driver's are removed here; the
		// looping dump sound is stopped immediately.
		if (this.currentDriver && this.currentDriver.IsLocal())
		{
			this.StopControlling(this.currentDriver);
		}
		if (this.dumpSoundInstance.isValid())
		{
			this.dumpSoundInstance.stop(STOP_MODE.IMMEDIATE);
			this.dumpSoundInstance.release();
			this.dumpSoundInstance.clearHandle();
		}
	}

	// Token: 0x06001CD5 RID: 7381 RVA: 0x0005E670 File Offset: 0x0005C870
	private void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		this.currentDriver = currentDriver;
		// Hints follow the local player alone: removed from a leaving local driver, added for an
		// arriving one.
		if (previousDriver && previousDriver.IsLocal())
		{
			this.StopControlling(previousDriver);
		}
		if (currentDriver && currentDriver.IsLocal())
		{
			this.StartControlling(currentDriver);
		}
	}

	// Token: 0x06001CD6 RID: 7382 RVA: 0x0005E6B0 File Offset: 0x0005C8B0
	private void StartControlling(PlayerController localController)
	{
		if (localController)
		{
			PlayerControllerInputHint playerControllerInputHint = localController.GetPlayerControllerInputHint();
			if (playerControllerInputHint)
			{
				playerControllerInputHint.AddHint(this, "Vehicle_Special_1", "Raise", new InputHintAction(this.OnRaiseInput), 0, false);
				playerControllerInputHint.AddHint(this, "Vehicle_Special_3", "Lower", new InputHintAction(this.OnLowerInput), 0, false);
			}
		}
	}

	// Token: 0x06001CD7 RID: 7383 RVA: 0x0005E714 File Offset: 0x0005C914
	private void OnRaiseInput(InputHintData hintData, Player player)
	{
		if (player.GetButton(hintData.actionName))
		{
			// Holding a button starts a mode only from None, and releasing clears only its own
			// mode, so holding both never switches mid-motion.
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

	// Token: 0x06001CD8 RID: 7384 RVA: 0x0005E74A File Offset: 0x0005C94A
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

	// Token: 0x06001CD9 RID: 7385 RVA: 0x0005E780 File Offset: 0x0005C980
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

	// Token: 0x06001CDA RID: 7386 RVA: 0x0005E7BB File Offset: 0x0005C9BB
	private IEnumerator ServerCurrentMode()
	{
		// Clients start the mechanism sound before the first step and stop it after the loop, so
		// it plays exactly while the bed moves.
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_MOVING, RPCRecievers.AllClients, new object[]
		{
			true
		});
		while (this.currentMode != DumpTruck.DumpTruckMode.None)
		{
			yield return fixedUpdate;
			// The target moves toward the joint's upper limit when raising or its lower limit when
			// lowering, at 50 degrees per second; one 0.02 s step moves 1 degree.
			float targetAngle = (this.currentMode == DumpTruck.DumpTruckMode.Raise) ? this.dumpJoint.highAngularXLimit.limit : this.dumpJoint.lowAngularXLimit.limit;
			Vector3 targetEulers = this.dumpJoint.targetRotation.eulerAngles;
			targetEulers.x = Mathf.MoveTowardsAngle(targetEulers.x, targetAngle, Time.fixedDeltaTime * 50f);
			this.dumpJoint.targetRotation = Quaternion.Euler(targetEulers);
		}
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_MOVING, RPCRecievers.AllClients, new object[]
		{
			false
		});
		this.serverCurrentModeCoroutine = null;
		yield break;
	}

	// Token: 0x06001CDB RID: 7387 RVA: 0x0005E7D4 File Offset: 0x0005C9D4
	private void ServerSetMode(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only the host or the current driver's owner may change the mode; other senders are
		// ignored.
		if (!info.sender.IsHost && (!this.currentDriver || this.currentDriver.networkObject.GetOwner() != info.sender))
		{
			return;
		}
		this.currentMode = (DumpTruck.DumpTruckMode)reader.ReadByte();
		// A coroutine cannot start on an inactive object, and a running loop already reads the new
		// mode, so at most one runs.
		if (base.gameObject.activeInHierarchy && this.serverCurrentModeCoroutine == null && this.currentMode != DumpTruck.DumpTruckMode.None)
		{
			this.serverCurrentModeCoroutine = base.StartCoroutine(this.ServerCurrentMode());
		}
	}

	// Token: 0x06001CDC RID: 7388 RVA: 0x0005E862 File Offset: 0x0005CA62
	private void ClientSetMoving(HawkNetReader reader, HawkRPCInfo info)
	{
		// Moving state is accepted only from the host.
		if (!info.sender.IsHost)
		{
			return;
		}
		this.SetMoving_Internal(reader.ReadBoolean());
	}

	// Token: 0x06001CDD RID: 7389 RVA: 0x0005E880 File Offset: 0x0005CA80
	private void ClientDriverSetMode(DumpTruck.DumpTruckMode currentMode)
	{
		if (this.currentMode == currentMode)
		{
			return;
		}
		// The local driver sets the mode at once for its own input checks and sends it to all so
		// the server applies it.
		if (this.currentDriver && this.currentDriver.IsLocal())
		{
			this.currentMode = currentMode;
			this.networkObject.SendRPC(this.RPC_SERVER_SET_MODE, RPCRecievers.All, new object[]
			{
				(byte)currentMode
			});
		}
	}

	// Token: 0x06001CDE RID: 7390 RVA: 0x0005E8E0 File Offset: 0x0005CAE0
	private void SetMoving_Internal(bool bMoving)
	{
		// Repeated states are ignored, so the sound is created once per motion and released once
		// at its end.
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
			this.vehicleSound.DestroyAudioEvent_TriggerCue(this.dumpSoundInstance);
			this.dumpSoundInstance.release();
			this.dumpSoundInstance.clearHandle();
		}
	}

	// Token: 0x04001A9B RID: 6811
	private byte RPC_CLIENT_SET_MOVING;

	// Token: 0x04001A9C RID: 6812
	private byte RPC_SERVER_SET_MODE;

	// Token: 0x04001A9D RID: 6813
	private const string Rewired_Up = "Vehicle_Special_1";

	// Token: 0x04001A9E RID: 6814
	private const string Rewired_Down = "Vehicle_Special_3";

	// Token: 0x04001A9F RID: 6815
	[SerializeField]
	private ConfigurableJoint dumpJoint;

	// Token: 0x04001AA0 RID: 6816
	[SerializeField]
	[EventRef]
	private string dumpSound = "event:/Vehicles/DumpTruck_Mechanism";

	// Token: 0x04001AA1 RID: 6817
	private PlayerController currentDriver;

	// Token: 0x04001AA2 RID: 6818
	private PlayerVehicleSound vehicleSound;

	// Token: 0x04001AA3 RID: 6819
	private bool bMoving;

	// Token: 0x04001AA4 RID: 6820
	private DumpTruck.DumpTruckMode currentMode;

	// Token: 0x04001AA5 RID: 6821
	private Coroutine serverCurrentModeCoroutine;

	// Token: 0x04001AA6 RID: 6822
	private EventInstance dumpSoundInstance;

	// Token: 0x020005B2 RID: 1458
	private enum DumpTruckMode
	{
		// Token: 0x04001AA9 RID: 6825
		None,
		// Token: 0x04001AAA RID: 6826
		Raise,
		// Token: 0x04001AAB RID: 6827
		Lower
	}
}
