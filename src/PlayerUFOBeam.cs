/*
 * Runs a networked tractor beam for the vehicle it sits under. The server decides whether the beam
 * is on, pulls non-kinematic rigidbodies under it toward a point above the beam's end, and streams
 * the beam's IK position to clients. Requests to turn the beam on or off go as an RPC to the
 * server, which checks charge and sender, applies the change and echoes it to clients, so each
 * peer runs SetBeamOn_Internal with the same state. Update runs on every peer once the network
 * object exists: it drains or refills a ten-second charge, plays the recharge sound and animates
 * the beam's shader height. The BeamUpdate coroutine lives only while the beam is on; it ray-casts
 * for the ground each physics step and, on the server, gathers and pulls bodies.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using Rewired;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerUFOBeam : MonoBehaviour
{
	/// <summary>
	/// Radius of the sphere, centred on the animated beam end, in which the server looks for bodies
	/// to pull.
	/// </summary>
	private const float BEAM_RADIUS = 4f;
	private const float BEAM_VISUAL_UPDATE_INTERVAL = 0.1f;
	/// <summary>
	/// Bodies this far or farther from the pull target are dropped from the beam.
	/// </summary>
	private const float BEAM_OBJECT_DISTANCE_MAX = 20f;
	/// <summary>
	/// Seconds the beam's end takes to slide between the UFO and the ground when toggled.
	/// </summary>
	private const float BEAM_VISUAL_TIME_TILL_FULLY_OUT = 0.2f;
	/// <summary>
	/// Height above the beam's end at which pulled bodies are held.
	/// </summary>
	private const float DESIRED_POSITION_OFFSET = 2f;
	/// <summary>
	/// Seconds of beam use from full charge.
	/// </summary>
	private const float BEAM_MAX_TIME = 10f;

	/// <summary>
	/// RPC ids; valid only after RegisterRPCs has run through the vehicle's callback.
	/// </summary>
	private byte RPC_CLIENT_SET_BEAM_ON;

	private byte RPC_SERVER_SET_BEAM_ON;

	private byte RPC_CLIENT_BEAM_VISUAL_UPDATE;

	[SerializeField]
	private float maxBeamDistance = 33f;

	[SerializeField]
	private Transform beamIKTransform;

	[SerializeField]
	private SkinnedMeshRenderer meshRenderer;

	[SerializeField]
	private Transform beamDesiredTransform;

	[SerializeField]
	private MeshRenderer chargeRenderer;

	[SerializeField]
	[EventRef]
	private string outOfEnergySound = "event:/Vehicles/UFO_TractorBeam_OutOfEnergy";

	[SerializeField]
	[EventRef]
	private string rechargeSound = "event:/Vehicles/UFO_TractorBeam_Recharge";

	/// <summary>
	/// Last ground point hit by the beam ray. It is refreshed only while BeamUpdate runs, so after
	/// the beam turns off the retract animation uses the last hit.
	/// </summary>
	private Vector3 groundPosition;

	private PlayerVehicle playerVehicle;

	private HawkNetworkObject networkObject;

	private bool bBeamOn;

	/// <summary>
	/// Charge used, in seconds, from 0 (full) to BEAM_MAX_TIME (empty). Update clamps it each
	/// frame, and the charge shader shows 1 minus its fraction.
	/// </summary>
	private float timeSinceBeamOn;

	private Coroutine beamCoroutine;

	private WaitForFixedUpdate fixedUpdate = new WaitForFixedUpdate();

	private Vector3 ikDefaultPosition;

	private float visualUpdateTime;

	/// <summary>
	/// Server-authored state sent to clients; only beamIKLocal is set here.
	/// </summary>
	private UFOBeamVisual visualBeam = default(UFOBeamVisual);

	private Rigidbody parentRigidbody;

	/// <summary>
	/// Bodies currently pulled. Only the server fills this list, so IsGrabbingSomething is false on
	/// clients.
	/// </summary>
	private List<Rigidbody> beamedBodies = new List<Rigidbody>();

	private static int Shader_YPosition = Shader.PropertyToID("_BeamYPosition");
	private static int Shader_ChargeProgress = Shader.PropertyToID("_Progress");

	private Material[] sharedMaterials;

	private Material chargeMaterial;

	private float visualGroundProgressTime;

	private Vector3 visualGroundPosition;

	/// <summary>
	/// Overlap results past 50 colliders are ignored.
	/// </summary>
	private Collider[] overlapsBuffer = new Collider[50];

	private EventInstance rechargeInstance;

	private int groundMask;

	private void Awake()
	{
		this.playerVehicle = base.GetComponentInParent<PlayerVehicle>();
		if (this.playerVehicle)
		{
			this.playerVehicle.networkStart.AddCallback(new Action<HawkNetworkObject>(this.NetworkStart));
			this.playerVehicle.registerRPCs.AddCallback(new Action<HawkNetworkObject>(this.RegisterRPCs));
			this.playerVehicle.onVehicleEnabledChanged += this.OnVehicleEnabledChanged;
		}
		// The ground ray hits every layer except vehicles, dynamic objects and ragdolls, so the
		// beam lands on terrain rather than on what it carries.
		this.groundMask = (~LayerMask.GetMask(new string[] { "Vehicle", "DynamicObject", "Ragdoll" }));
		if (this.beamIKTransform)
		{
			this.ikDefaultPosition = this.beamIKTransform.localPosition;
		}
		if (this.meshRenderer)
		{
			// The materials property gives this renderer its own instances, so the shader changes
			// below affect only this beam.
			this.sharedMaterials = this.meshRenderer.materials;
		}
		for (int i = 0; i < this.sharedMaterials.Length; i++)
		{
			this.sharedMaterials[i].SetFloat(PlayerUFOBeam.Shader_YPosition, base.transform.localPosition.y + 2f);
		}
		this.chargeMaterial = this.chargeRenderer.material;
		this.chargeMaterial.SetFloat(PlayerUFOBeam.Shader_ChargeProgress, 1f - this.timeSinceBeamOn / PlayerUFOBeam.BEAM_MAX_TIME);
		// Starts switched off locally, without going through the server.
		this.SetBeamOn_Internal(false, false);
	}

	private void OnDestroy()
	{
		bool bRechargeValid = this.rechargeInstance.isValid();
		if (bRechargeValid)
		{
			this.rechargeInstance.stop(STOP_MODE.IMMEDIATE);
			this.rechargeInstance.release();
		}
	}

	private void OnVehicleEnabledChanged(bool bVehicleEnabled)
	{
		base.enabled = bVehicleEnabled;
		if (!bVehicleEnabled)
		{
			// When the vehicle is disabled, the beam's visual end is set to 0.4 above the UFO's
			// origin.
			this.SetBeamVisualGround(base.transform.position + Vector3.up * 0.4f);
		}
		if (this.networkObject != null)
		{
			bool bShouldTurnOff = this.networkObject.IsServer() && !bVehicleEnabled;
			if (bShouldTurnOff)
			{
				// Only the server turns the beam off here. TurnOffBeam still goes through the RPC
				// path and ServerSetBeamOn's driver check.
				this.TurnOffBeam();
			}
		}
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		this.RPC_CLIENT_SET_BEAM_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetBeamOn));
		this.RPC_SERVER_SET_BEAM_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ServerSetBeamOn));
		this.RPC_CLIENT_BEAM_VISUAL_UPDATE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientBeamVisualUpdate));
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	private void Update()
	{
		bool bNoNetwork = this.networkObject == null;
		if (!bNoNetwork)
		{
			bool bIsServer = this.networkObject.IsServer();
			if (bIsServer)
			{
				bool bBeamActive = this.bBeamOn;
				if (bBeamActive)
				{
					// Aims the beam's IK at the point of the pulled bodies' bounding box nearest
					// the pull target, keeping the IK's own height. With no live bodies, it
					// returns to its rest position.
					bool bHasIKTransform = this.beamIKTransform;
					if (bHasIKTransform)
					{
						Bounds bounds = default(Bounds);
						bool bNoBodies = true;
						// Walks backwards so RemoveAt does not skip the next entry. Destroyed or
						// inactive bodies are dropped here between physics steps.
						for (int i = this.beamedBodies.Count - 1; i >= 0; i--)
						{
							Rigidbody rigidbody = this.beamedBodies[i];
							bool bBodyActive = rigidbody && rigidbody.gameObject.activeInHierarchy;
							if (bBodyActive)
							{
								if (bNoBodies)
								{
									// The first live body seeds the bounds, so the empty default
									// box at the origin is never included.
									bounds = new Bounds(rigidbody.position, Vector3.zero);
								}
								bNoBodies = false;
								bounds.Encapsulate(rigidbody.position);
							}
							else
							{
								this.beamedBodies.RemoveAt(i);
							}
						}
						bool bUseDefaultPosition = bNoBodies;
						if (bUseDefaultPosition)
						{
							this.beamIKTransform.localPosition = this.ikDefaultPosition;
						}
						else
						{
							Vector3 closestPoint = bounds.ClosestPoint(this.beamDesiredTransform.position);
							closestPoint.y = this.beamIKTransform.position.y;
							this.beamIKTransform.position = closestPoint;
						}
					}
				}
				else
				{
					this.beamedBodies.Clear();
				}
				// Every 0.1 s the IK local position is sent unreliably; a lost packet is covered
				// by the next one.
				bool bVisualUpdateDue = Time.time - this.visualUpdateTime >= PlayerUFOBeam.BEAM_VISUAL_UPDATE_INTERVAL;
				if (bVisualUpdateDue)
				{
					this.visualUpdateTime = Time.time;
					this.visualBeam.beamIKLocal = this.beamIKTransform.localPosition;
					this.networkObject.SendRPCUnreliable(this.RPC_CLIENT_BEAM_VISUAL_UPDATE, RPCRecievers.ClientsAll, new object[] { this.visualBeam.SerializeNonAlloc() });
				}
			}
			else
			{
				bool bHasIKTransform = this.beamIKTransform;
				if (bHasIKTransform)
				{
					// Clients ease toward the last received IK position, closing 10 × deltaTime of
					// the gap per frame (about a sixth at 60 fps).
					this.beamIKTransform.localPosition = Vector3.Lerp(this.beamIKTransform.localPosition, this.visualBeam.beamIKLocal, Time.deltaTime * 10f);
				}
			}
			bool bBeamActiveNow = this.bBeamOn;
			if (bBeamActiveNow)
			{
				// Charge drains and refills at the same rate, so 4 s of use needs 4 s off to
				// refill.
				this.timeSinceBeamOn += Time.deltaTime;
				// Only the server ends the beam on empty. Clients learn of it through the RPC
				// echo, which also carries the out-of-energy sound flag.
				bool bOutOfEnergy = this.timeSinceBeamOn >= PlayerUFOBeam.BEAM_MAX_TIME && this.networkObject.IsServer();
				if (bOutOfEnergy)
				{
					this.SetBeamOn(false, true);
				}
				this.SetRechargeSound(false, 0f);
			}
			else
			{
				this.timeSinceBeamOn -= Time.deltaTime;
				bool bFullyCharged = this.timeSinceBeamOn <= 0f;
				if (bFullyCharged)
				{
					this.SetRechargeSound(false, 0f);
				}
				else
				{
					// The recharge sound starts at the point matching the charge left: with 4 s
					// used, it starts 6 s in (6000 ms).
					float time = PlayerUFOBeam.BEAM_MAX_TIME - this.timeSinceBeamOn;
					this.SetRechargeSound(true, time);
				}
			}
			// Progress counts from the last toggle, and Mathf.Lerp clamps it, so after 0.2 s the
			// end rests at the ground when on, or at 2 above the UFO when off. For example, 0.1 s
			// after turning on, the end is halfway between the two heights.
			float progress = (Time.time - this.visualGroundProgressTime) / PlayerUFOBeam.BEAM_VISUAL_TIME_TILL_FULLY_OUT;
			float beamTopY = base.transform.position.y + 2f;
			float beamGroundY = this.groundPosition.y + 0.1f;
			float beamY;
			bool bBeamVisualOut = this.bBeamOn;
			if (bBeamVisualOut)
			{
				beamY = Mathf.Lerp(beamTopY, beamGroundY, progress);
			}
			else
			{
				beamY = Mathf.Lerp(beamGroundY, beamTopY, progress);
			}
			this.visualGroundPosition = new Vector3(this.groundPosition.x, beamY, this.groundPosition.z);
			this.SetBeamVisualGround(this.visualGroundPosition);
			// Clamping after the update keeps charge between full and empty before it is shown.
			this.timeSinceBeamOn = Mathf.Clamp(this.timeSinceBeamOn, 0f, PlayerUFOBeam.BEAM_MAX_TIME);
			this.chargeMaterial.SetFloat(PlayerUFOBeam.Shader_ChargeProgress, 1f - this.timeSinceBeamOn / PlayerUFOBeam.BEAM_MAX_TIME);
		}
	}

	private IEnumerator BeamUpdate()
	{
		while (this.bBeamOn)
		{
			// Waits first, so each pass runs after a physics step.
			yield return this.fixedUpdate;
			RaycastHit raycastHit;
			bool bHitGround = Physics.Raycast(base.transform.position, -base.transform.up, out raycastHit, this.maxBeamDistance, this.groundMask, QueryTriggerInteraction.Ignore);
			if (bHitGround)
			{
				this.groundPosition = raycastHit.point;
			}
			else
			{
				// With no hit, the end is placed maxBeamDistance along the UFO's down axis.
				this.groundPosition = base.transform.position - base.transform.up * this.maxBeamDistance;
			}
			// The pull target follows the animated beam end from the last Update, so during the
			// 0.2 s extension it moves down with the visual.
			this.beamDesiredTransform.position = this.visualGroundPosition + Vector3.up * PlayerUFOBeam.DESIRED_POSITION_OFFSET;
			// The list is rebuilt from scratch each step, so a body that leaves the sphere is
			// released on the next step.
			this.beamedBodies.Clear();
			bool bNotServer = this.networkObject == null || !this.networkObject.IsServer();
			if (!bNotServer)
			{
				int overlapCount = Physics.OverlapSphereNonAlloc(this.visualGroundPosition, PlayerUFOBeam.BEAM_RADIUS, this.overlapsBuffer, int.MaxValue, QueryTriggerInteraction.Ignore);
				for (int i = 0; i < overlapCount; i++)
				{
					Component overlapCollider = this.overlapsBuffer[i];
					PlayerVehicle vehicle = overlapCollider.GetComponentInParent<PlayerVehicle>();
					bool bHasVehicle = vehicle;
					if (bHasVehicle)
					{
						// Any vehicle in range is taken out of its optimized state, even if its
						// body is not pulled.
						vehicle.SetIsOptimized(false);
					}
					Rigidbody body = overlapCollider.GetComponentElseParent<Rigidbody>();
					bool bDynamicBody = body && !body.isKinematic;
					if (bDynamicBody)
					{
						bool bCanBeam = true;
						Joint joint = body.GetComponent<Joint>();
						// Bodies held by a joint are skipped unless the joint sits under a
						// PlayerCharacter. The UFO's own body, and repeats from bodies with
						// several colliders, are also skipped.
						bool bJointedToObject = joint && !joint.GetComponentInParent<PlayerCharacter>();
						if (bJointedToObject)
						{
							bCanBeam = false;
						}
						bool bAddBody = bCanBeam && body != this.parentRigidbody && !this.beamedBodies.Contains(body);
						if (bAddBody)
						{
							this.beamedBodies.Add(body);
						}
					}
				}
				for (int j = this.beamedBodies.Count - 1; j >= 0; j--)
				{
					Rigidbody rigidbody = this.beamedBodies[j];
					bool bBodyValid = rigidbody;
					if (bBodyValid)
					{
						bool bInRange = Vector3.Distance(rigidbody.position, this.beamDesiredTransform.position) < PlayerUFOBeam.BEAM_OBJECT_DISTANCE_MAX;
						if (bInRange)
						{
							float fixedDeltaTime = Time.fixedDeltaTime;
							Vector3 position = rigidbody.position;
							Vector3 velocity = rigidbody.velocity;
							// The force is sized so that, under the default ForceMode.Force, one
							// step's velocity change equals the offset to the target minus the
							// distance the current velocity would cover in that step. For example,
							// with mass 2, target 3 up, body at rest and step 0.02, the force is
							// 300 up and the velocity change is 3 in that step.
							Vector3 force = (rigidbody.mass * (this.beamDesiredTransform.position - position - velocity * fixedDeltaTime)) / fixedDeltaTime;
							rigidbody.AddForce(force);
						}
						else
						{
							// Bodies 20 or more from the target are dropped.
							this.beamedBodies.RemoveAt(j);
						}
					}
					else
					{
						this.beamedBodies.RemoveAt(j);
					}
				}
			}
		}
		yield break;
	}

	public void TurnOnBeam()
	{
		this.SetBeamOn(true, false);
	}

	public void TurnOffBeam()
	{
		this.SetBeamOn(false, false);
	}

	private void SetBeamVisualGround(Vector3 position)
	{
		Quaternion rotation = base.transform.rotation;
		base.transform.rotation = Quaternion.identity;
		position = base.transform.InverseTransformPoint(position);
		base.transform.rotation = rotation;
		for (int i = 0; i < this.sharedMaterials.Length; i++)
		{
			this.sharedMaterials[i].SetFloat(PlayerUFOBeam.Shader_YPosition, -position.y);
		}
	}

	public void SetBeamOn(bool bBeamOn, bool bPlayOutOfEnergy = false)
	{
		// Sends only when the request differs from the current state, so a held button polled
		// every frame sends one RPC per change. Before NetworkStart, nothing is sent.
		bool bChanged = this.bBeamOn != bBeamOn && this.networkObject != null;
		if (bChanged)
		{
			// Sent to all peers, but only the server acts on it, in ServerSetBeamOn.
			this.networkObject.SendRPC(this.RPC_SERVER_SET_BEAM_ON, RPCRecievers.All, new object[] { bBeamOn, bPlayOutOfEnergy });
		}
	}

	private void SetBeamOn_Internal(bool bBeamOn, bool bPlayOutOfEnergy = false)
	{
		this.bBeamOn = bBeamOn;
		// Restarts the 0.2 s visual slide from now.
		this.visualGroundProgressTime = Time.time;
		PlayerUFOSound ufoSound = base.GetComponentInParent<PlayerUFOSound>();
		bool bHasSound = ufoSound;
		if (bHasSound)
		{
			ufoSound.SetTractorBeamOn(bBeamOn);
		}
		bool bTurnOn = bBeamOn;
		if (bTurnOn)
		{
			bool bNoCoroutine = this.beamCoroutine == null;
			if (bNoCoroutine)
			{
				// The UFO's own body is cached once so the coroutine can skip it.
				bool bNoParentBody = !this.parentRigidbody;
				if (bNoParentBody)
				{
					this.parentRigidbody = base.gameObject.GetComponentElseParent<Rigidbody>();
				}
				bool bHasDesiredTransform = this.beamDesiredTransform;
				// Without a pull target no coroutine starts, so there is no ground ray and no
				// pulling.
				if (bHasDesiredTransform)
				{
					this.beamCoroutine = base.StartCoroutine(this.BeamUpdate());
				}
			}
		}
		else
		{
			bool bHasCoroutine = this.beamCoroutine != null;
			if (bHasCoroutine)
			{
				base.StopCoroutine(this.beamCoroutine);
				this.beamCoroutine = null;
			}
		}
		bool bPlaySound = bPlayOutOfEnergy;
		if (bPlaySound)
		{
			RuntimeManager.PlayOneShotAttached(this.outOfEnergySound, base.gameObject);
		}
	}

	private void ClientBeamVisualUpdate(HawkNetReader reader, HawkRPCInfo info)
	{
		reader.ReadBytesAndSize().Deserialize<UFOBeamVisual>(ref this.visualBeam);
	}

	private void ServerSetBeamOn(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bNotServer = !this.networkObject.IsServer();
		if (!bNotServer)
		{
			bool bTurnOn = reader.ReadBoolean();
			bool bPlayOutOfEnergy = reader.ReadBoolean();
			// A turn-on request is refused while any charge is used, so the beam can restart only
			// from full; turn-off requests pass.
			bool bStillRecharging = this.timeSinceBeamOn > 0f & bTurnOn;
			if (!bStillRecharging)
			{
				bool bHasVehicle = this.playerVehicle;
				if (bHasVehicle)
				{
					PlayerController driverPlayerController = this.playerVehicle.GetDriverPlayerController();
					bool bHasDriver = driverPlayerController;
					if (bHasDriver)
					{
						// Accepted only from the owner of the current driver's object or from the
						// host, and only while the vehicle has a driver.
						bool bAllowed = driverPlayerController.networkObject.GetOwner() == info.sender || info.sender.IsHost;
						if (bAllowed)
						{
							this.SetBeamOn_Internal(bTurnOn, bPlayOutOfEnergy);
							// The server applies the change first, then echoes it to clients,
							// which apply it in ClientSetBeamOn.
							this.networkObject.SendRPC(this.RPC_CLIENT_SET_BEAM_ON, true, RPCRecievers.ClientsAll, new object[] { bTurnOn, bPlayOutOfEnergy });
						}
					}
				}
			}
		}
	}

	private void ClientSetBeamOn(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bIsServer = this.networkObject.IsServer();
		// The server skips the echo because it already applied the change.
		if (!bIsServer)
		{
			bool bTurnOn = reader.ReadBoolean();
			bool bPlayOutOfEnergy = reader.ReadBoolean();
			this.SetBeamOn_Internal(bTurnOn, bPlayOutOfEnergy);
		}
	}

	private void SetRechargeSound(bool bPlaying, float playTime = 0f)
	{
		bool bStart = bPlaying;
		if (bStart)
		{
			// Created only once per recharge, so repeated per-frame calls keep the same instance
			// playing.
			bool bNotValid = !this.rechargeInstance.isValid();
			if (bNotValid)
			{
				this.rechargeInstance = RuntimeManager.CreateInstance(this.rechargeSound);
				RuntimeManager.AttachInstanceToGameObject(this.rechargeInstance, base.transform, base.GetComponent<Rigidbody>());
				this.rechargeInstance.setTimelinePosition((int)(playTime * 1000f));
				this.rechargeInstance.start();
			}
		}
		else
		{
			bool bValid = this.rechargeInstance.isValid();
			if (bValid)
			{
				this.rechargeInstance.stop(STOP_MODE.ALLOWFADEOUT);
				this.rechargeInstance.release();
				// Clearing the handle makes isValid false, so the next recharge creates a fresh
				// instance.
				this.rechargeInstance.clearHandle();
			}
		}
	}

	public bool IsGrabbingSomething()
	{
		return this.beamedBodies.Count > 0;
	}

	public bool IsBeamOn()
	{
		return this.bBeamOn;
	}

	private void OnDrawGizmos()
	{
		Gizmos.color = Color.magenta;
		Gizmos.DrawSphere(this.visualGroundPosition, PlayerUFOBeam.BEAM_RADIUS);
	}
}
