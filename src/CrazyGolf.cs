/*
 * Plays a ball-in-hole sound for every receiver when a golf ball enters the hole trigger.
 * NetworkStart subscribes to the trigger, the trigger handler throttles and broadcasts an RPC, and
 * each receiver plays the sound at the trigger's position. The RPC id stays 0 until RegisterRPCs
 * assigns it.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class CrazyGolf : HawkNetworkBehaviour
{
	#region RPCs
	byte RPC_CLIENT_PLAY_HOLE_SOUND = 0;
	#endregion

	[SerializeField]
	private ColliderTriggerEvent holeTrigger = null;

	[SerializeField]
	[EventRef]
	private string holeSound = "event:/Objects/Golf/Objects_Golf_BallInHole";

	private float lastHoleSoundTime = 0.0f;

	protected override void RegisterRPCs(HawkNetworkObject networkObject)
	{
		base.RegisterRPCs(networkObject);
		RPC_CLIENT_PLAY_HOLE_SOUND = networkObject.RegisterRPC((HawkNetReader reader, HawkRPCInfo info) => ClientPlayHoleSound(reader, info));
	}

	protected override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);

		if (holeTrigger)
		{
			holeTrigger.onTriggerEnter.AddListener(OnHoleTriggerEnter);
		}
	}

	private void OnHoleTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
	{
		// A half-second cooldown is shared by all balls: after a sound at 10.0, a ball entering at
		// 10.2 is ignored. The timestamp only moves when a golf ball is found, so other colliders
		// never restart the cooldown.
		if((Time.time - lastHoleSoundTime) < 0.5f) { return; /* prevent event spam*/ }

		GolfBall golfBall = collider.transform.GetComponentElseParent<GolfBall>();
		if(golfBall)
		{
			lastHoleSoundTime = Time.time;
			// broadcast sound event to all clients
			if(networkObject != null)
			{
				networkObject.SendRPC(RPC_CLIENT_PLAY_HOLE_SOUND, RPCRecievers.All);
			}
		}
	}

	#region RPCs
	private void ClientPlayHoleSound(HawkNetReader reader, HawkRPCInfo info)
	{
		// Playback is skipped if the trigger is missing or no event is set, because the trigger's
		// transform gives the sound position.
		if(holeTrigger && !string.IsNullOrEmpty(holeSound))
		{
			RuntimeManager.PlayOneShot(holeSound, holeTrigger.transform.position);
		}
	}
	#endregion
}
