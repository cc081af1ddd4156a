/*
 * Ties the space hopper vehicle's parts together. It caches the required movement, input, sound
 * and camera focus components in Awake and hands them out through getters. The vehicle is enabled
 * while it has a driver and disabled when it has none, and it reports a damage override of 0.
 */
using HawkNetworking;
using Rewired;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerSpaceHopperMovement))]
[RequireComponent(typeof(PlayerSpaceHopperInput))]
[RequireComponent(typeof(PlayerSpaceHopperSound))]
[RequireComponent(typeof(CameraFocusVehicle))]
public class PlayerSpaceHopper : PlayerVehicleLand, IVehicleDamageOverride
{
	protected override void Awake()
	{
		// RequireComponent guarantees these GetComponent calls find their components on the same
		// object.
		base.Awake();
		this.movement = base.GetComponent<PlayerSpaceHopperMovement>();
		this.input = base.GetComponent<PlayerSpaceHopperInput>();
		this.sound = base.GetComponent<PlayerSpaceHopperSound>();
		this.cameraFocus = base.GetComponent<CameraFocusVehicle>();
	}

	protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);
		// Enabling follows whether there is a driver at all, whichever way the driver changed.
		if (currentDriver)
		{
			base.SetVehicleEnabled(true, false);
			return;
		}
		base.SetVehicleEnabled(false, false);
	}

	public PlayerSpaceHopperMovement GetPlayerSpaceHopperMovement()
	{
		return this.movement;
	}

	public PlayerSpaceHopperInput GetPlayerSpaceHopperInput()
	{
		return this.input;
	}

	public PlayerSpaceHopperSound GetPlayerSpaceHopperSound()
	{
		return this.sound;
	}

	public CameraFocusVehicle GetCameraFocus()
	{
		return this.cameraFocus;
	}

	public short GetVehicleDamageOverride()
	{
		return 0;
	}

	private PlayerSpaceHopperMovement movement;

	private PlayerSpaceHopperInput input;

	private PlayerSpaceHopperSound sound;

	private CameraFocusVehicle cameraFocus;
}
