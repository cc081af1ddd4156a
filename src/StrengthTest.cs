/*
 * Runs a strength tester. A plate hit starts a node moving along a straight path between start and
 * end points cached in Awake. The server advances it each physics step with a speed that keeps
 * decreasing until the node returns to the start. Reaching the end rings the bell once per launch
 * and stops the node's upward speed, so it falls back. The server then relays the bell to other
 * peers. New plate hits are ignored while the node is moving.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class StrengthTest : HawkNetworkBehaviour
{
	/// <summary>
	/// Caps both the launch value and the running value.
	/// </summary>
	private const float MaxAcceleration = 5f;

	[SerializeField]
	[EventRef]
	private string bellSound = "event:/Objects/Objects_StrengthTestBell";

	private byte RPC_CLIENT_ON_BELL_HIT;

	[SerializeField]
	private CollisionEvent plateEvent;

	[SerializeField]
	private Rigidbody nodeRigidbody;

	[SerializeField]
	private Transform nodeStart;

	[SerializeField]
	private Transform nodeEnd;

	private bool bMoving;

	private float acceleration;

	private float progress;

	private Vector3 nodeStartPosition;

	private Vector3 nodeEndPosition;

	private bool bBellOnce;

	protected override void Awake()
	{
		base.Awake();
		if (plateEvent)
		{
			plateEvent.onCollisionEnter.AddListener(OnPlateCollisionEnter);
			plateEvent.onCollisionExit.AddListener(OnPlateCollisionExit);
		}
		if (nodeStart)
		{
			// Positions are cached once, so moving these transforms later does not change the
			// path.
			nodeStartPosition = nodeStart.position;
		}
		if (nodeEnd)
		{
			nodeEndPosition = nodeEnd.position;
		}
	}

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_ON_BELL_HIT = networkObject.RegisterRPC(ClientOnBellHit);
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
	}

	private void FixedUpdate()
	{
		if (networkObject == null || !networkObject.IsServer())
		{
			return;
		}
		if (bMoving && nodeRigidbody)
		{
			// The acceleration field acts as a speed in progress units per second that drops by 5
			// each second. It reaches roughly v²/10 of the path, so a launch of 5 gives about 2.5
			// and rings the bell, 3 gives about 0.9 and falls short, and about 3.16 is the least
			// that reaches the end.
			acceleration = Mathf.Clamp(acceleration, -MaxAcceleration, MaxAcceleration);
			acceleration -= Time.fixedDeltaTime * 5f;
			progress += acceleration * Time.fixedDeltaTime;
			progress = Mathf.Clamp01(progress);
			nodeRigidbody.MovePosition(Vector3.Lerp(nodeStartPosition, nodeEndPosition, progress));
			if (progress >= 1f)
			{
				if (!bBellOnce)
				{
					// Zeroing the speed at the top makes the node fall back from the end rather
					// than stay pinned.
					acceleration = 0f;
					bBellOnce = true;
					OnBellHit();
				}
			}
			else if (progress <= 0f)
			{
				// Back at the start, the bell is re-armed and bMoving clears, so the plate accepts
				// the next hit.
				bBellOnce = false;
				bMoving = false;
			}
		}
	}

	private void OnBellHit()
	{
		if (networkObject != null)
		{
			if (nodeEnd)
			{
				RuntimeManager.PlayOneShot(bellSound, nodeEnd.position);
			}
			if (networkObject.IsServer())
			{
				// The server plays the bell locally above and sends it only to other peers.
				networkObject.SendRPC(RPC_CLIENT_ON_BELL_HIT, RPCRecievers.EveryoneExceptOwner);
			}
		}
	}

	private void OnPlateCollisionEnter(CollisionEvent collisionEvent, Collision collision)
	{
		if (!bMoving)
		{
			float magnitude = collision.relativeVelocity.magnitude;
			// The relative collision speed, clamped to 0..5, becomes the launch value.
			acceleration = Mathf.Clamp(magnitude, 0f, MaxAcceleration);
			bMoving = true;
		}
	}

	private void OnPlateCollisionExit(CollisionEvent collisionEvent, Collision collision)
	{
	}

	private void ClientOnBellHit(HawkNetReader reader, HawkRPCInfo info)
	{
		if (!networkObject.IsServer())
		{
			OnBellHit();
		}
	}
}
