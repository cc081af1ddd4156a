/*
 * Snaps an accepted dynamic object onto a holder point with a fixed joint and sends an RPC when
 * something is attached or detached. On trigger entry it matches the object's asset id against
 * acceptedPrefabs, pins the object with a FixedJoint and sends a connected RPC. When the joint
 * breaks, Unity's OnJointBreak clears the slot and sends the disconnected RPC. Receivers play a
 * sound, update bObjectConnected and raise onObjectConnectedChanged. placedObject and
 * lastPlacedTime together gate new placements.
 */
using HawkNetworking;
using System;
using System.Collections;
using FMODUnity;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class ObjectHolder : HawkNetworkBehaviour
{
	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		this.RPC_CLIENT_SET_CONNECTED = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientSetConnected));
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		this.triggerEvent.onTriggerEnter.AddListener(new UnityEngine.Events.UnityAction<ColliderTriggerEvent, Collider>(this.OnColliderTriggerEnter));
		// placedObject can be set in the scene, so the server announces an already-filled holder
		// at startup.
		if (this.placedObject && networkObject.IsServer())
		{
			networkObject.SendRPC(this.RPC_CLIENT_SET_CONNECTED, RPCRecievers.AllExceptSender, new object[]
			{
				true
			});
		}
	}

	private void OnJointBreak(float breakForce)
	{
		this.placedObject = null;
		// Restarts the two-second cooldown, so the object that just broke free is not attached
		// again straight away.
		this.lastPlacedTime = Time.time;
		this.networkObject.SendRPC(this.RPC_CLIENT_SET_CONNECTED, RPCRecievers.AllExceptSender, new object[]
		{
			false
		});
	}

	private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		if (this.placedObject)
		{
			return;
		}
		// Cooldown example: after a break at t = 10, an entry at t = 11.5 is ignored and one at t
		// = 12.1 is considered. Because lastPlacedTime starts at 0, entries in the first two
		// seconds of play are also ignored.
		if (Time.time - this.lastPlacedTime <= 2f)
		{
			return;
		}
		DynamicObject dynamicObject = UnityExtensions.GetComponentElseParent<DynamicObject>(collider);
		if (dynamicObject)
		{
			bool bAccepted = false;
			if (this.acceptedPrefabs != null)
			{
				for (int i = 0; i < this.acceptedPrefabs.Length; i++)
				{
					// Compares each reference's AssetGUID string with the object's raw asset id. A
					// null acceptedPrefabs array accepts nothing.
					if (this.acceptedPrefabs[i].AssetGUID == dynamicObject.GetAssetIdRaw())
					{
						bAccepted = true;
						break;
					}
				}
			}
			if (bAccepted)
			{
				// Releases every grab before the object is moved and pinned.
				dynamicObject.ForceUngrabAll();
				this.placedObject = dynamicObject;
				Rigidbody objectRigidbody = dynamicObject.GetComponent<Rigidbody>();
				if (objectRigidbody)
				{
					Rigidbody holderRigidbody = UnityExtensions.GetOrAddComponent<Rigidbody>(base.gameObject);
					if (holderRigidbody)
					{
						// The transform and the rigidbody are both set to the holder pose before
						// the joint is created, so the joint holds the object at that pose. The
						// holder body is kinematic, so physics does not move it.
						objectRigidbody.transform.SetPositionAndRotation(this.holderTransform.position, this.holderTransform.rotation);
						objectRigidbody.position = this.holderTransform.position;
						objectRigidbody.rotation = this.holderTransform.rotation;
						holderRigidbody.isKinematic = true;
						FixedJoint fixedJoint = holderRigidbody.gameObject.AddComponent<FixedJoint>();
						if (fixedJoint)
						{
							fixedJoint.connectedBody = objectRigidbody;
							base.StartCoroutine(this.ChangeJointBreakToWeak(fixedJoint));
						}
					}
				}
				this.lastPlacedTime = Time.time;
				this.networkObject.SendRPC(this.RPC_CLIENT_SET_CONNECTED, RPCRecievers.AllExceptSender, new object[]
				{
					true
				});
			}
		}
	}

	private IEnumerator ChangeJointBreakToWeak(FixedJoint joint)
	{
		// For two seconds the joint keeps Unity's default infinite break force. After that, a
		// force above 100 breaks it and triggers OnJointBreak.
		yield return new WaitForSeconds(2f);
		if (joint)
		{
			joint.breakForce = 100f;
		}
		yield break;
	}

	private void ClientSetConnected(HawkNetReader reader, HawkRPCInfo info)
	{
		bool bConnected = reader.ReadBoolean();
		if (bConnected)
		{
			if (!string.IsNullOrEmpty(this.onAttachedSound))
			{
				WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.onAttachedSound, this.holderTransform.position);
			}
		}
		else if (!string.IsNullOrEmpty(this.onUnattachedSound))
		{
			WobblySoundRoomManager.PlayOneShot(this.soundRoom, this.onUnattachedSound, this.holderTransform.position);
		}
		this.bObjectConnected = bConnected;
		this.onObjectConnectedChanged?.Invoke(this.bObjectConnected);
	}

	public bool IsObjectConnected()
	{
		return this.bObjectConnected;
	}

	private byte RPC_CLIENT_SET_CONNECTED;

	public Action<bool> onObjectConnectedChanged;

	[SerializeField]
	private AssetReference[] acceptedPrefabs;

	[SerializeField]
	private Transform holderTransform;

	[SerializeField]
	private ColliderTriggerEvent triggerEvent;

	[SerializeField]
	[EventRef]
	private string onAttachedSound;

	[SerializeField]
	[EventRef]
	private string onUnattachedSound;

	[SerializeField]
	private SoundRoomData soundRoom;

	[SerializeField]
	private HawkNetworkBehaviour placedObject;

	private bool bObjectConnected;

	private float lastPlacedTime;
}
