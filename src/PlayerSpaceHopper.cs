using HawkNetworking;
using Rewired;
using UnityEngine;

// Token: 0x020003AE RID: 942
[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerSpaceHopperMovement))]
[RequireComponent(typeof(PlayerSpaceHopperInput))]
[RequireComponent(typeof(PlayerSpaceHopperSound))]
[RequireComponent(typeof(CameraFocusVehicle))]
public class PlayerSpaceHopper : PlayerVehicleLand, IVehicleDamageOverride
{
	// Token: 0x06001291 RID: 4753 RVA: 0x0003E26C File Offset: 0x0003C46C
	protected override void Awake()
	{
		// The base Awake runs first so the vehicle's own setup is in place before these sibling
		// components, which RequireComponent guarantees exist, are cached.
		base.Awake();
		this.movement = base.GetComponent<PlayerSpaceHopperMovement>();
		this.input = base.GetComponent<PlayerSpaceHopperInput>();
		this.sound = base.GetComponent<PlayerSpaceHopperSound>();
		this.cameraFocus = base.GetComponent<CameraFocusVehicle>();
	}

	// Token: 0x06001292 RID: 4754 RVA: 0x0003E2A4 File Offset: 0x0003C4A4
	protected override void OnPlayerDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		base.OnPlayerDriverChanged(actionInteract, previousDriver, currentDriver);
		// The vehicle is enabled only while someone drives it; exiting leaves no driver and
		// disables it again.
		if (currentDriver)
		{
			base.SetVehicleEnabled(true, false);
			return;
		}
		base.SetVehicleEnabled(false, false);
	}

	// Token: 0x06001293 RID: 4755 RVA: 0x0003E2C3 File Offset: 0x0003C4C3
	public PlayerSpaceHopperMovement GetPlayerSpaceHopperMovement()
	{
		return this.movement;
	}

	// Token: 0x06001294 RID: 4756 RVA: 0x0003E2CB File Offset: 0x0003C4CB
	public PlayerSpaceHopperInput GetPlayerSpaceHopperInput()
	{
		return this.input;
	}

	// Token: 0x06001295 RID: 4757 RVA: 0x0003E2D3 File Offset: 0x0003C4D3
	public PlayerSpaceHopperSound GetPlayerSpaceHopperSound()
	{
		return this.sound;
	}

	// Token: 0x06001296 RID: 4758 RVA: 0x0003E2DB File Offset: 0x0003C4DB
	public CameraFocusVehicle GetCameraFocus()
	{
		return this.cameraFocus;
	}

	// Token: 0x06001297 RID: 4759 RVA: 0x0000B44F File Offset: 0x0000964F
	public short GetVehicleDamageOverride()
	{
		// Returning zero overrides the damage this vehicle deals on impact.
		return 0;
	}

	// Token: 0x04000F90 RID: 3984
	private PlayerSpaceHopperMovement movement;

	// Token: 0x04000F91 RID: 3985
	private PlayerSpaceHopperInput input;

	// Token: 0x04000F92 RID: 3986
	private PlayerSpaceHopperSound sound;

	// Token: 0x04000F93 RID: 3987
	private CameraFocusVehicle cameraFocus;
}
