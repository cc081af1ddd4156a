using System.Collections;
using HawkNetworking;
using UnityEngine;

// Token: 0x0200065E RID: 1630
[DisallowMultipleComponent]
[RequireComponent(typeof(ConfigurableJoint))]
public class FireTruckHose : GrabStat, IHawkNetworkSubBehaviour, IHandJointOverride
{
	// Token: 0x06001F64 RID: 8036 RVA: 0x0000A4A8 File Offset: 0x000086A8
	public void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
		this.joint = base.GetComponent<ConfigurableJoint>();
		this.rigidbody = base.GetComponent<Rigidbody>();
		// The beam and component start off; SetWaterParticleOn_Internal enables them and Update
		// turns them off again.
		this.lineRenderer.enabled = false;
		base.enabled = false;
	}

	// Token: 0x06001F65 RID: 8037 RVA: 0x0000A4E2 File Offset: 0x000086E2
	public void RegisterRPCs(HawkNetworkObject networkObject)
	{
		this.RPC_CLIENT_SET_WATER_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetWaterOn));
	}

	// Token: 0x06001F66 RID: 8038 RVA: 0x00003C91 File Offset: 0x00001E91
	public void NetworkPost(HawkNetworkObject networkObject)
	{
	}

	// Token: 0x06001F67 RID: 8039 RVA: 0x0007171C File Offset: 0x0006F91C
	protected override void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		base.OnFirstGrab(character, handJoint);
		this.firstGrabTime = Time.time;
		WorldDynamicObject worldDynamicObject = base.GetComponentInParent<WorldDynamicObject>();
		// Grabbing the original world object swaps it for a replacement: the grab is dropped, the
		// replacement takes the hose poses, and the grab is replayed on the matching hose.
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
						// The matching hose is found by its parent's name, so sibling hoses need
						// distinct parent names.
						if (componentsInChildren2[i].gameObject.transform.parent.name == this.gameObject.transform.parent.name)
						{
							realHose = componentsInChildren2[i];
						}
					}
				}
				// The replayed grab waits one frame so the replacement has finished setting up.
				networkBehaviour.StartCoroutine(ReapplyVelocity(realHose));
			};
			handJoint.ForceUngrab();
			worldDynamicObject.ForceReplacement();
			return;
		}
		base.StartCoroutine(HandleHandOnce());
		if (this.joint)
		{
			SoftJointLimit linearLimit = this.joint.linearLimit;
			// While held the joint allows the hose out to maxHoseDistance; on release it shrinks
			// to 0.001 so the hose is pulled back.
			linearLimit.limit = this.maxHoseDistance;
			this.joint.linearLimit = linearLimit;
		}
		this.SetWaterParticleOn(true);
		// A new grab cancels any pending snap back to the truck.
		if (this.fixHoseUnderTruckCoroutine != null)
		{
			base.StopCoroutine(this.fixHoseUnderTruckCoroutine);
			this.fixHoseUnderTruckCoroutine = null;
		}

		IEnumerator HandleHandOnce()
		{
			// After one physics step the hose is placed at the hand with collisions off, tilted
			// slightly upward, then welded to the hand.
			yield return new WaitForFixedUpdate();
			if (this.handGrabPositionTransform && handJoint)
			{
				this.rigidbody.detectCollisions = false;
				this.rigidbody.position = handJoint.GetAnchorTransform().position + this.handGrabPositionTransform.localPosition;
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

	// Token: 0x06001F68 RID: 8040 RVA: 0x000717A8 File Offset: 0x0006F9A8
	protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
	{
		base.OnLastRelease(character, handJoint);
		if (this.joint)
		{
			SoftJointLimit linearLimit = this.joint.linearLimit;
			linearLimit.limit = 0.001f;
			this.joint.linearLimit = linearLimit;
		}
		if (this.rigidbody)
		{
			this.rigidbody.detectCollisions = true;
		}
		this.SetWaterParticleOn(false);
		if (this.fixHoseUnderTruckCoroutine == null && base.gameObject.activeInHierarchy)
		{
			this.fixHoseUnderTruckCoroutine = base.StartCoroutine(this.FixHoseUnderTruck());
		}
	}

	// Token: 0x06001F69 RID: 8041 RVA: 0x00071841 File Offset: 0x0006FA41
	private void FixedUpdate()
	{
		// Recoil starts 0.5 s after the first grab so the hand weld is settled before the hose is
		// pushed backward.
		if (Time.time - this.firstGrabTime >= 0.5f && base.IsPlayersGrabbing())
		{
			this.rigidbody.AddForce(-this.rigidbody.transform.forward * this.pushBackForce);
		}
	}

	// Token: 0x06001F6A RID: 8042 RVA: 0x00071880 File Offset: 0x0006FA80
	private void Update()
	{
		// Three seconds after the water stops, drawing and Update turn off until the next change.
		if (!this.bWaterOn && Time.time - this.waterChangedTime >= 3f)
		{
			base.enabled = false;
			this.lineRenderer.enabled = false;
		}
		this.positions[0] = this.hoseStartTransform.position;
		this.positions[1] = this.lineRenderer.transform.position;
		this.lineRenderer.positionCount = 2;
		this.lineRenderer.SetPositions(this.positions);
	}

	// Token: 0x06001F6B RID: 8043 RVA: 0x0000A500 File Offset: 0x00008700
	private IEnumerator FixHoseUnderTruck()
	{
		// Three seconds after release the hose snaps to its anchor with motion cleared, in case it
		// got stuck under the truck.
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

	// Token: 0x06001F6C RID: 8044 RVA: 0x0000A50F File Offset: 0x0000870F
	private void ClientSetWaterOn(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server applied this state itself in SetWaterParticleOn before sending.
		if (this.networkObject.IsServer())
		{
			return;
		}
		this.SetWaterParticleOn_Internal(reader.ReadBoolean());
	}

	// Token: 0x06001F6D RID: 8045 RVA: 0x0000A52C File Offset: 0x0000872C
	public void SetWaterParticleOn(bool bOn)
	{
		// Only the server decides water state; it applies it locally and sends it reliably to
		// every client.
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

	// Token: 0x06001F6E RID: 8046 RVA: 0x000718E4 File Offset: 0x0006FAE4
	private void SetWaterParticleOn_Internal(bool bOn)
	{
		this.bWaterOn = bOn;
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

	// Token: 0x06001F6F RID: 8047 RVA: 0x00003B3D File Offset: 0x00001D3D
	public GameObject GetGameObject()
	{
		return base.gameObject;
	}

	// Token: 0x06001F70 RID: 8048 RVA: 0x0000B44F File Offset: 0x0000964F
	public bool IsPlayerNonMoveable()
	{
		return false;
	}

	// Token: 0x04002010 RID: 8208
	private byte RPC_CLIENT_SET_WATER_ON;

	// Token: 0x04002011 RID: 8209
	[SerializeField]
	private LineRenderer lineRenderer;

	// Token: 0x04002012 RID: 8210
	[SerializeField]
	private Transform hoseStartTransform;

	// Token: 0x04002013 RID: 8211
	[SerializeField]
	private BaseParticle waterParticleSystem;

	// Token: 0x04002014 RID: 8212
	[SerializeField]
	private Transform handGrabPositionTransform;

	// Token: 0x04002015 RID: 8213
	[SerializeField]
	private Transform hoseStartAnchorTransform;

	// Token: 0x04002016 RID: 8214
	[SerializeField]
	private float maxHoseDistance = 10f;

	// Token: 0x04002017 RID: 8215
	[SerializeField]
	private float pushBackForce = 10f;

	// Token: 0x04002018 RID: 8216
	private HawkNetworkObject networkObject;

	// Token: 0x04002019 RID: 8217
	private ConfigurableJoint joint;

	// Token: 0x0400201A RID: 8218
	private new Rigidbody rigidbody;

	// Token: 0x0400201B RID: 8219
	private bool bWaterOn;

	// Token: 0x0400201C RID: 8220
	private float waterChangedTime;

	// Token: 0x0400201D RID: 8221
	private float firstGrabTime;

	// Token: 0x0400201E RID: 8222
	private Vector3[] positions = new Vector3[2];

	// Token: 0x0400201F RID: 8223
	private const float SnapTime = 3f;

	// Token: 0x04002020 RID: 8224
	private Coroutine fixHoseUnderTruckCoroutine;
}
