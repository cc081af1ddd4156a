/*
 * Base for recycle-machine stations. The on/off state is set by the server and sent to others
 * through a buffered RPC, and each side applies it through OnTurnOn and OnTurnOff, which toggle
 * turnOnGameObjects. While the machine is on, a local player in the seat gets an addressable UI
 * loaded into the job canvas. Subclasses extend the turn-on, turn-off, control and UI-ready hooks.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ConstructionRecycleMachineType : HawkNetworkSubBehaviour
{
	private byte RPC_CLIENT_SET_ON;

	[SerializeField]
	private int seatLocation;

	[SerializeField]
	private ActionEnterExitInteract seatInteract;

	[SerializeField]
	private GameObject[] turnOnGameObjects;

	[SerializeField]
	private AssetReference uiPrefab;

	/// <summary>
	/// Set by TurnOn and invoked by TurnOff; ResetMachine clears it first so a reset does not
	/// report completion.
	/// </summary>
	private Action<ConstructionRecycleMachineType> onComplete;

	/// <summary>
	/// Changed only inside OnTurnOn and OnTurnOff, so server and clients track it the same way.
	/// </summary>
	private bool bOn;

	protected UIElement currentUI;

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SET_ON = networkObject.RegisterRPC(ClientSetOn);
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		// Handles a driver who is already seated before subscribing to later changes.
		OnDriverChanged(seatInteract, null, seatInteract.GetDriverController());
		seatInteract.onDriverChanged += OnDriverChanged;
	}

	protected virtual void OnDestroy()
	{
		if (currentUI)
		{
			Addressables.ReleaseInstance(currentUI.gameObject);
		}
	}

	protected virtual void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		// Driver changes while the machine is off are ignored; OnTurnOn picks up the current
		// driver.
		if (bOn)
		{
			if (previousDriver && previousDriver.IsLocal())
			{
				StopControlling(previousDriver);
			}
			if (currentDriver && currentDriver.IsLocal())
			{
				StartControlling(currentDriver);
			}
		}
	}

	protected virtual void StartControlling(PlayerController localController)
	{
		PlayerControllerUI playerControllerUI = localController.GetPlayerControllerUI();
		if (playerControllerUI && uiPrefab.RuntimeKeyIsValid())
		{
			PlayerBasedUI playerBasedUI = playerControllerUI.GetPlayerBasedUI();
			if (playerBasedUI)
			{
				UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
				if (jobCanvas)
				{
					// Loading is asynchronous, so the callback checks again that this player still
					// drives and the machine is still on; otherwise the new instance is released
					// at once.
					jobCanvas.CreateAddressable(uiPrefab, delegate(UIElement x)
					{
						if (localController == GetDriverController() && bOn)
						{
							// Replaces any UI from an earlier load so only one instance stays
							// alive.
							if (currentUI != null)
							{
								Addressables.ReleaseInstance(currentUI.gameObject);
							}
							currentUI = x;
							OnUIReady(currentUI);
						}
						else
						{
							Addressables.ReleaseInstance(x.gameObject);
						}
					});
				}
			}
		}
	}

	protected virtual void OnUIReady(UIElement ui)
	{
	}

	protected virtual void StopControlling(PlayerController localController)
	{
		if (currentUI)
		{
			Addressables.ReleaseInstance(currentUI.gameObject);
			currentUI = null;
		}
	}

	public void TurnOn(Action<ConstructionRecycleMachineType> onComplete)
	{
		if (!bOn && networkObject != null && networkObject.IsServer())
		{
			// Sent to Others because the server applies the change itself through OnTurnOn.
			networkObject.SendRPC(RPC_CLIENT_SET_ON, bBuffered: true, RPCRecievers.Others, true);
			this.onComplete = onComplete;
			OnTurnOn();
		}
	}

	protected virtual void OnTurnOn()
	{
		bOn = true;
		for (int i = 0; i < turnOnGameObjects.Length; i++)
		{
			if (turnOnGameObjects[i])
			{
				turnOnGameObjects[i].SetActive(value: true);
			}
		}
		PlayerController driverController = GetDriverController();
		if (driverController && driverController.IsLocal())
		{
			StartControlling(driverController);
		}
	}

	protected virtual void OnTurnOff()
	{
		bOn = false;
		for (int i = 0; i < turnOnGameObjects.Length; i++)
		{
			if (turnOnGameObjects[i])
			{
				turnOnGameObjects[i].SetActive(value: false);
			}
		}
		PlayerController driverController = GetDriverController();
		if (driverController && driverController.IsLocal())
		{
			StopControlling(driverController);
		}
	}

	public void TurnOff()
	{
		if (bOn && networkObject != null && networkObject.IsServer())
		{
			networkObject.SendRPC(RPC_CLIENT_SET_ON, bBuffered: true, RPCRecievers.Others, false);
			// Called before OnTurnOff, so the callback still sees IsOn as true.
			onComplete?.Invoke(this);
			OnTurnOff();
		}
	}

	public void ResetMachine()
	{
		onComplete = null;
		TurnOff();
	}

	private void ClientSetOn(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only host messages count, and a value equal to the current state is ignored.
		if (info.sender.IsHost)
		{
			bool bTurnOn = reader.ReadBoolean();
			if (bOn != bTurnOn)
			{
				if (bTurnOn)
				{
					OnTurnOn();
				}
				else
				{
					OnTurnOff();
				}
			}
		}
	}

	public bool IsOn()
	{
		return bOn;
	}

	public int GetSeatLocation()
	{
		return seatLocation;
	}

	protected PlayerController GetDriverController()
	{
		if (seatInteract)
		{
			return seatInteract.GetDriverController();
		}
		// Null when no seat interaction is assigned.
		return null;
	}
}
