using System;
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

// Token: 0x020003B2 RID: 946
public class PlayerSpaceHopperSound : MonoBehaviour
{
	// Token: 0x060012BD RID: 4797 RVA: 0x0003EA90 File Offset: 0x0003CC90
	private void Awake()
	{
		this.playerSpaceHopper = base.GetComponent<PlayerSpaceHopper>();
		if (this.playerSpaceHopper)
		{
			// Registration and network start are hooked on the hopper's callbacks because this is
			// a plain MonoBehaviour, not a network sub-behaviour.
			this.playerSpaceHopper.networkStart.AddCallback(new Action<HawkNetworkObject>(this.NetworkStart));
			this.playerSpaceHopper.registerRPCs.AddCallback(new Action<HawkNetworkObject>(this.RegisterRPCs));
		}
		this.rigidbody = base.GetComponent<Rigidbody>();
	}

	// Token: 0x060012BE RID: 4798 RVA: 0x0003EAF7 File Offset: 0x0003CCF7
	private void RegisterRPCs(HawkNetworkObject networkObject)
	{
		this.RPC_CLIENT_BOUNCE = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(this.ClientBounce));
	}

	// Token: 0x060012BF RID: 4799 RVA: 0x0003EB10 File Offset: 0x0003CD10
	private void NetworkStart(HawkNetworkObject networkObject)
	{
		this.networkObject = networkObject;
	}

	// Token: 0x060012C0 RID: 4800 RVA: 0x0003EB1C File Offset: 0x0003CD1C
	public void Bounce(bool bBigBounce = false)
	{
		if (!this.rigidbody)
		{
			return;
		}
		// Each bounce is a fire-and-forget instance attached to the rigidbody; release after start
		// lets FMOD free it when playback ends.
		EventInstance eventInstance = RuntimeManager.CreateInstance(bBigBounce ? this.bounceSoundBig : this.bounceSound);
		RuntimeManager.AttachInstanceToGameObject(eventInstance, base.gameObject.transform, this.rigidbody);
		eventInstance.start();
		eventInstance.release();
		// Only the server sends the bounce to the others, unreliably since a lost sound does not
		// matter; clients play locally without resending.
		if (this.networkObject != null && this.networkObject.IsServer())
		{
			this.networkObject.SendRPCUnreliable(this.RPC_CLIENT_BOUNCE, RPCRecievers.NotLocal, new object[]
			{
				bBigBounce
			});
		}
	}

	// Token: 0x060012C1 RID: 4801 RVA: 0x0003EBBE File Offset: 0x0003CDBE
	private void ClientBounce(HawkNetReader reader, HawkRPCInfo info)
	{
		// The server already played the sound in Bounce, so it ignores its own RPC.
		if (this.networkObject.IsServer())
		{
			return;
		}
		this.Bounce(reader.ReadBoolean());
	}

	// Token: 0x04000FA3 RID: 4003
	private byte RPC_CLIENT_BOUNCE;

	// Token: 0x04000FA4 RID: 4004
	[SerializeField]
	[EventRef]
	private string bounceSound = "event:/Objects/Objects_SpaceHopper_Bounce";

	// Token: 0x04000FA5 RID: 4005
	[SerializeField]
	[EventRef]
	private string bounceSoundBig = "event:/Objects/Objects_SpaceHopper_BigBounce";

	// Token: 0x04000FA6 RID: 4006
	private PlayerSpaceHopper playerSpaceHopper;

	// Token: 0x04000FA7 RID: 4007
	private HawkNetworkObject networkObject;

	// Token: 0x04000FA8 RID: 4008
	private Rigidbody rigidbody;
}
