/*
 * Controls a grabbable fire hose nozzle held on a ConfigurableJoint. Grabbing it widens the
 * joint's linear limit to maxHoseDistance, snaps the nozzle into the hand and has the server turn
 * the water on. Releasing it shrinks the limit, turns the water off and, after SnapTime, puts the
 * body back at its anchor. The server sets the water state and sends it to clients by RPC. That
 * state drives the particle system and a two-point line, and the component turns itself off 3 s
 * after the water stops. If the hose belongs to an original WorldDynamicObject, grabbing it forces
 * a replacement and then runs the grab again on the matching hose in that replacement.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ConfigurableJoint))]
public class FireTruckHose : GrabStat, IHawkNetworkSubBehaviour, IHandJointOverride
{
	public void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
		this.joint = base.GetComponent<ConfigurableJoint>();
		this.rigidbody = base.GetComponent<Rigidbody>();
		this.lineRenderer.enabled = false;
		// Stays off until a water change enables it, so Update does not run before then.
		base.enabled = false;
	}

	public void RegisterRPCs(HawkNetworkObject networkObject)
	{
		this.RPC_CLIENT_SET_WATER_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetWaterOn));
	}

	public void NetworkPost(HawkNetworkObject networkObject)
	{
	}

	protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		base.OnFirstGrab(character, handJoint);
		// FixedUpdate waits 0.5 s from this time before pushing the nozzle back.
		this.firstGrabTime = Time.time;
		WorldDynamicObject worldDynamicObject = base.GetComponentInParent<WorldDynamicObject>();
		// An original object is not grabbed directly: the hand lets go, a replacement is forced,
		// and the grab is passed on through onReplacement.
		if (worldDynamicObject && worldDynamicObject.IsOrignalObject())
		{
			worldDynamicObject.onReplacement += delegate(HawkNetworkObject replacement)
			{
				HawkNetworkBehaviour networkBehaviour = replacement.GetNetworkBehaviour();
				if (!networkBehaviour)
				{
					return;
				}
				FireTruckHose[] componentsInChildren = networkBehaviour.GetComponentsInChildren<FireTruckHose>();
				FireTruckHose[] componentsInChildren2 = networkBehaviour.GetComponentsInChildren<FireTruckHose>();
				FireTruckHose realHose = null;
				if (componentsInChildren.Length != componentsInChildren2.Length)
				{
					return;
				}
				if (this.gameObject && this.gameObject.transform.parent)
				{
					for (int i = 0; i < componentsInChildren2.Length; i++)
					{
						Rigidbody componentInChildren = componentsInChildren2[i].GetComponentInChildren<Rigidbody>();
						Rigidbody componentInChildren2 = componentsInChildren[i].GetComponentInChildren<Rigidbody>();
						if (componentInChildren && componentInChildren2)
						{
							componentInChildren.velocity = componentInChildren2.velocity;
							componentInChildren.angularVelocity = componentInChildren2.angularVelocity;
							componentInChildren.position = componentInChildren2.position;
							componentInChildren.rotation = componentInChildren2.rotation;
						}
						// The replacement hose whose parent has the same name as this hose's
						// parent is the one grabbed again; if several match, the last one wins.
						if (componentsInChildren2[i].gameObject.transform.parent.name == this.gameObject.transform.parent.name)
						{
							realHose = componentsInChildren2[i];
						}
					}
				}
				// The coroutine runs on the replacement and waits one frame before calling
				// OnFirstGrab on the chosen hose with the same character and hand.
				networkBehaviour.StartCoroutine(ReapplyVelocity(realHose));
			};
			handJoint.ForceUngrab();
			worldDynamicObject.ForceReplacement();
			// The rest of the grab setup is skipped for the original object.
			return;
		}
		base.StartCoroutine(HandleHandOnce());
		if (this.joint)
		{
			SoftJointLimit linearLimit = this.joint.linearLimit;
			linearLimit.limit = this.maxHoseDistance;
			this.joint.linearLimit = linearLimit;
		}
		this.SetWaterParticleOn(true);
		// Cancels a pending snap back so a hose that is being held is not teleported to its
		// anchor.
		if (this.fixHoseUnderTruckCoroutine != null)
		{
			base.StopCoroutine(this.fixHoseUnderTruckCoroutine);
			this.fixHoseUnderTruckCoroutine = null;
		}

		IEnumerator HandleHandOnce()
		{
			// Waits for a physics step before placing the nozzle in the hand.
			yield return new WaitForFixedUpdate();
			if (this.handGrabPositionTransform && handJoint)
			{
				// Collisions stay off while the hose is held; OnLastRelease turns them back on.
				this.rigidbody.detectCollisions = false;
				this.rigidbody.position = handJoint.GetAnchorTransform().position + this.handGrabPositionTransform.localPosition;
				// Adding 0.2 up to the hand's forward tilts the nozzle slightly upward.
				this.rigidbody.transform.forward = handJoint.GetAnchorTransform().forward + Vector3.up * 0.2f;
				this.rigidbody.rotation = this.rigidbody.transform.rotation;
				this.rigidbody.velocity = Vector3.zero;
				this.rigidbody.angularVelocity = Vector3.zero;
				handJoint.ForceGrab(this.handGrabPositionTransform.gameObject, new Vector3?(this.handGrabPositionTransform.transform.localPosition), true);
			}
		}

		IEnumerator ReapplyVelocity(FireTruckHose realHose)
		{
			yield return null;
			if (realHose)
			{
				realHose.OnFirstGrab(character, handJoint);
			}
		}
	}

	protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		base.OnLastRelease(character, handJoint);
		if (this.joint)
		{
			SoftJointLimit linearLimit = this.joint.linearLimit;
			// The very small limit keeps the hose close to the joint's anchor while nobody holds
			// it.
			linearLimit.limit = 0.001f;
			this.joint.linearLimit = linearLimit;
		}
		if (this.rigidbody)
		{
			this.rigidbody.detectCollisions = true;
		}
		this.SetWaterParticleOn(false);
		// StartCoroutine needs an active object. A snap back that is already pending is left to
		// run.
		if (this.fixHoseUnderTruckCoroutine == null && base.gameObject.activeInHierarchy)
		{
			this.fixHoseUnderTruckCoroutine = base.StartCoroutine(this.FixHoseUnderTruck());
		}
	}

	private void FixedUpdate()
	{
		// While the hose is held, and from 0.5 s after the first grab, each physics step pushes
		// the nozzle backward along its own forward axis by pushBackForce.
		if (Time.time - this.firstGrabTime >= 0.5f && base.IsPlayersGrabbing())
		{
			this.rigidbody.AddForce(-this.rigidbody.transform.forward * this.pushBackForce);
		}
	}

	private void Update()
	{
		// Once the water has been off for 3 s, the component and the line turn themselves off. The
		// line is still updated once more in this frame.
		if (!this.bWaterOn && Time.time - this.waterChangedTime >= 3f)
		{
			base.enabled = false;
			this.lineRenderer.enabled = false;
		}
		// The water line runs from hoseStartTransform to the line renderer's own transform.
		this.positions[0] = this.hoseStartTransform.position;
		this.positions[1] = this.lineRenderer.transform.position;
		this.lineRenderer.positionCount = 2;
		this.lineRenderer.SetPositions(this.positions);
	}

	private IEnumerator FixHoseUnderTruck()
	{
		// After 3 s without a grab, the body is teleported to the anchor and its motion is zeroed.
		yield return new WaitForSeconds(SnapTime);
		if (this.rigidbody && this.hoseStartAnchorTransform)
		{
			this.rigidbody.position = this.hoseStartAnchorTransform.position;
			this.rigidbody.rotation = this.hoseStartAnchorTransform.rotation;
			this.rigidbody.velocity = Vector3.zero;
			this.rigidbody.angularVelocity = Vector3.zero;
		}
		this.fixHoseUnderTruckCoroutine = null;
		yield break;
	}

	private void ClientSetWaterOn(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already applied this state in SetWaterParticleOn.
		if (this.networkObject.IsServer())
		{
			return;
		}
		this.SetWaterParticleOn_Internal(reader.ReadBoolean());
	}

	public void SetWaterParticleOn(bool bOn)
	{
		// Only the server decides the water state; the check also returns early before
		// NetworkStart has run.
		if (this.networkObject == null || !this.networkObject.IsServer())
		{
			return;
		}
		this.SetWaterParticleOn_Internal(bOn);
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_WATER_ON, true, RPCRecievers.AllClients, new object[]
		{
			bOn
		});
	}

	private void SetWaterParticleOn_Internal(bool bOn)
	{
		this.bWaterOn = bOn;
		// Enabled for both on and off, so the line shows and Update can run the 3 s timer after
		// the water stops.
		this.lineRenderer.enabled = true;
		base.enabled = true;
		this.waterChangedTime = Time.time;
		if (this.waterParticleSystem)
		{
			if (bOn)
			{
				this.waterParticleSystem.Play();
				return;
			}
			this.waterParticleSystem.Stop();
		}
	}

	public GameObject GetGameObject()
	{
		return base.gameObject;
	}

	public bool IsPlayerNonMoveable()
	{
		return false;
	}

	private byte RPC_CLIENT_SET_WATER_ON;

	[SerializeField]
	private LineRenderer lineRenderer;

	[SerializeField]
	private Transform hoseStartTransform;

	[SerializeField]
	private BaseParticle waterParticleSystem;

	[SerializeField]
	private Transform handGrabPositionTransform;

	[SerializeField]
	private Transform hoseStartAnchorTransform;

	[SerializeField]
	private float maxHoseDistance = 10f;

	[SerializeField]
	private float pushBackForce = 10f;

	private HawkNetworkObject networkObject;

	private ConfigurableJoint joint;

	/// <summary>
	/// Hides the inherited rigidbody member and is filled in NetworkStart.
	/// </summary>
	private new Rigidbody rigidbody;

	private bool bWaterOn;

	private float waterChangedTime;

	private float firstGrabTime;

	/// <summary>
	/// Reused buffer for the line's two points.
	/// </summary>
	private Vector3[] positions = new Vector3[2];

	private const float SnapTime = 3f;

	private Coroutine fixHoseUnderTruckCoroutine;
}
