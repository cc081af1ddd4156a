/*
 * Plays the space hopper's bounce sounds. It hooks into the vehicle's network start and RPC
 * registration callbacks. The server plays each bounce locally and passes it on with an unreliable
 * RPC, and other peers play the same sound when the RPC arrives.
 */
using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PlayerSpaceHopperSound : MonoBehaviour
{
	private void Awake()
	{
		this.playerSpaceHopper = base.GetComponent<PlayerSpaceHopper>();
		if (this.playerSpaceHopper)
		{
			// Added in Awake so the callbacks are in place when the vehicle's network setup runs.
			this.playerSpaceHopper.networkStart.AddCallback(new Action<HawkNetworkObject>(this.NetworkStart));
			this.playerSpaceHopper.registerRPCs.AddCallback(new Action<HawkNetworkObject>(this.RegisterRPCs));
		}
		this.rigidbody = base.GetComponent<Rigidbody>();
	}

	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		this.RPC_CLIENT_BOUNCE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientBounce));
	}

	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	public void Bounce(bool bBigBounce = false)
	{
		// With no rigidbody, nothing is played and nothing is sent.
		if (!this.rigidbody)
		{
			return;
		}
		EventInstance eventInstance = RuntimeManager.CreateInstance(bBigBounce ? this.bounceSoundBig : this.bounceSound);
		RuntimeManager.AttachInstanceToGameObject(eventInstance, base.gameObject.transform, this.rigidbody);
		eventInstance.start();
		// Released straight after start, so FMOD frees the instance once it finishes playing.
		eventInstance.release();
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			// NotLocal keeps the server from playing the sound twice.
			this.networkObject.SendRPCUnreliable(this.RPC_CLIENT_BOUNCE, RPCRecievers.NotLocal, new object[]
			{
				bBigBounce
			});
		}
	}

	private void ClientBounce(HawkNetReader reader, HawkRPCInfo info)
	{
		// Guards against playing twice on the server.
		if (this.networkObject.IsServer())
		{
			return;
		}
		this.Bounce(reader.ReadBoolean());
	}

	private byte RPC_CLIENT_BOUNCE;

	[SerializeField]
	[EventRef]
	private string bounceSound = "event:/Objects/Objects_SpaceHopper_Bounce";

	[SerializeField]
	[EventRef]
	private string bounceSoundBig = "event:/Objects/Objects_SpaceHopper_BigBounce";

	private PlayerSpaceHopper playerSpaceHopper;

	private HawkNetworkObject networkObject;

	private Rigidbody rigidbody;
}
