/*
 * Drives a networked tank's cannon and turret. While any enter/exit interaction in the parent
 * hierarchy has a driver, the server steers both ConfigurableJoints from the latest cannon input
 * on each physics step and fires on demand, and every peer plays a rotation sound. Driver changes
 * go through CheckTank, which starts or stops the two coroutines and keeps their handles so
 * neither runs twice. SimulateShoot runs on the server: it records the time for the one-second
 * cooldown, broadcasts an RPC that each peer answers with a muzzle explosion, and spawns a
 * networked projectile with a launch velocity.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerTankCannonInput))]
public class PlayerTankCannon : HawkNetworkSubBehaviour
{
	/// <summary>
	/// Id returned by RegisterRPC for ClientShoot, so RegisterRPCs must have run before
	/// SimulateShoot sends it.
	/// </summary>
	private byte RPC_CLIENT_SHOOT;
	private const float SHOOT_TIME = 1f;
	private const float CANNON_POWER = 50f;

	[SerializeField]
	[EventRef]
	private string turretMoveSound = "event:/Vehicles/Tank_Turret_Move";

	[SerializeField]
	private ConfigurableJoint cannonJoint;

	[SerializeField]
	private ConfigurableJoint turretJoint;

	[SerializeField]
	private ExplosionParticle explosionParticlePrefab;

	[SerializeField]
	private Transform shootTransform;

	[SerializeField]
	private GameObject shootDynamicObjectPrefab;

	private PlayerTankCannonInput cannonInput;
	/// <summary>
	/// Rest rotations captured in Awake; SimulateCannon applies the input angles on top of them, so
	/// joint targets are relative to the authored pose.
	/// </summary>
	private Quaternion cannonStart;
	private Quaternion turretStart;
	private float lastShootTime;
	private ActionEnterExitInteract[] actionEnters;
	private Coroutine fixedUpdateCoroutine;
	private FMOD.Studio.EventInstance tankCannonEventInstance;
	private Coroutine cannonMoveSoundCoroutine;

	private void Awake()
	{
		cannonStart = cannonJoint.transform.localRotation;
		turretStart = turretJoint.transform.localRotation;
	}

	private void OnDisable()
	{
		// Stops the turret sound immediately so it does not keep playing after the component is
		// disabled.
		if (tankCannonEventInstance.isValid())
		{
			tankCannonEventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			tankCannonEventInstance.release();
		}
	}

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		cannonInput = GetComponent<PlayerTankCannonInput>();
		actionEnters = GetComponentsInParent<ActionEnterExitInteract>();
		for (int i = 0; i < actionEnters.Length; i++)
		{
			actionEnters[i].onDriverChanged += OnDriverChanged;
		}
		// Runs the check once with no driver arguments so the coroutines match whatever driver
		// state already exists at network start.
		OnDriverChanged(null, null, null);
	}

	private void OnDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
	{
		CheckTank();
	}

	private void CheckTank()
	{
		if (networkObject == null)
		{
			return;
		}
		bool bHasDriver = false;
		for (int i = 0; i < actionEnters.Length; i++)
		{
			if (actionEnters[i])
			{
				// Assigning a Unity object to a bool gives true when a driver controller exists,
				// and the loop stops at the first seat that has one.
				bHasDriver = actionEnters[i].GetDriverController();
				if (bHasDriver)
				{
					break;
				}
			}
		}
		if (bHasDriver)
		{
			// Only the server simulates the joints; clients run just the sound coroutine.
			if (networkObject.IsServer() && fixedUpdateCoroutine == null)
			{
				fixedUpdateCoroutine = StartCoroutine(ServerFixedUpdate());
			}
			if (cannonMoveSoundCoroutine == null)
			{
				cannonMoveSoundCoroutine = StartCoroutine(CannonMoveSoundCoroutine());
			}
		}
		else
		{
			if (fixedUpdateCoroutine != null)
			{
				StopCoroutine(fixedUpdateCoroutine);
				fixedUpdateCoroutine = null;
			}
			if (cannonMoveSoundCoroutine != null)
			{
				StopCoroutine(cannonMoveSoundCoroutine);
				cannonMoveSoundCoroutine = null;
				// Lets the event finish through its cue and then frees it; clearing the handle
				// makes isValid false, so the sound can be created again later.
				if (tankCannonEventInstance.isValid())
				{
					tankCannonEventInstance.triggerCue();
					tankCannonEventInstance.release();
					tankCannonEventInstance.clearHandle();
				}
			}
		}
	}

	public override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_SHOOT = networkObject.RegisterRPC(ClientShoot);
	}

	private System.Collections.IEnumerator CannonMoveSoundCoroutine()
	{
		var lastRotation = turretJoint.transform.rotation;
		while (true)
		{
			yield return null;

			var currentRotation = turretJoint.transform.rotation;

			// A turn of less than 0.1 degrees between two frames counts as stopped and cues the
			// sound out. A larger turn creates a new instance only if none is playing.
			if (Quaternion.Angle(currentRotation, lastRotation) > 0.1f)
			{
				if (!tankCannonEventInstance.isValid())
				{
					tankCannonEventInstance = RuntimeManager.CreateInstance(turretMoveSound);
					RuntimeManager.AttachInstanceToGameObject(tankCannonEventInstance, cannonJoint.transform, cannonJoint.transform.GetComponent<Rigidbody>());
					tankCannonEventInstance.start();
				}
			}
			else
			{
				if (tankCannonEventInstance.isValid())
				{
					tankCannonEventInstance.triggerCue();
					tankCannonEventInstance.release();
					tankCannonEventInstance.clearHandle();
				}
			}

			lastRotation = currentRotation;
		}
	}

	private System.Collections.IEnumerator ServerFixedUpdate()
	{
		WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();
		while (true)
		{
			yield return fixedUpdate;

			// Checked again on every step because the coroutine keeps running across frames.
			if (networkObject.IsServer())
			{
				if (cannonInput.IsControlsEnabled())
				{
					SimulateCannon(cannonInput.GetLatestInput());
				}
			}
		}
	}

	private void SimulateCannon(VehicleTankCannonInput input)
	{
		// Yaw goes on the cannon joint and pitch on the turret joint. With xRotation 0 the turret
		// target sits 10 degrees about local right from its start pose, and with xRotation 10 it
		// returns to the start pose.
		cannonJoint.targetRotation = cannonStart * Quaternion.AngleAxis(input.yRotation, Vector3.up);
		turretJoint.targetRotation = turretStart * Quaternion.AngleAxis(-input.xRotation + 10f, Vector3.right);
		// SHOOT_TIME is a cooldown: after a shot at 3.2 s, holding fire gives the next shot at 4.2
		// s or later.
		if (input.bShoot && Time.time - lastShootTime >= SHOOT_TIME)
		{
			SimulateShoot();
		}
	}

	private void SimulateShoot()
	{
		lastShootTime = Time.time;
		// Sent to all receivers so every peer, host included, plays the muzzle effect through
		// ClientShoot.
		networkObject.SendRPC(RPC_CLIENT_SHOOT, RPCRecievers.All);

		// Spawn a new missle
		if (shootDynamicObjectPrefab && shootTransform)
		{
			NetworkPrefab.SpawnNetworkPrefab(shootDynamicObjectPrefab, delegate (HawkNetworkBehaviour networkBehaviour)
			{
				if (networkBehaviour)
				{
					var rb = networkBehaviour.GetComponent<Rigidbody>();
					if (rb)
					{
						// Velocity is set in the spawn callback; with CANNON_POWER 50 the
						// projectile leaves at 50 units per second along the muzzle's forward
						// direction.
						rb.velocity = shootTransform.forward * CANNON_POWER;
					}
				}
			}, shootTransform.position, shootTransform.rotation);
		}
	}

	private void ClientShoot(HawkNetReader reader, HawkRPCInfo info)
	{
		// Only RPCs sent by the host play the effect.
		if (!info.sender.IsHost)
		{
			return;
		}
		if (shootTransform && explosionParticlePrefab)
		{
			UnitySingleton<ParticleManager>.Instance.PopPlayPush(explosionParticlePrefab, shootTransform.position, shootTransform.rotation);
		}
	}
}
