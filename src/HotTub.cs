/*
 * Server-driven on/off switch for a hot tub particle effect. The server applies the state locally
 * and broadcasts it; clients apply it in the RPC handler, and the server skips its own copy.
 */
using HawkNetworking;
using UnityEngine;

public class HotTub : StaticObject
{
    private byte RPC_CLIENT_SET_HOT_TUB_ON;

    [SerializeField]
    private BaseParticle baseParticle;

    private bool bOn;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_HOT_TUB_ON = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientSetHotTubOn));
    }

    public void Toggle()
    {
        SetHotTubOn(!bOn);
    }

    public void SetHotTubOn(bool bOn)
    {
        if (this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        // Sent without comparing to the current state, so a repeated call re-sends and calls Play
        // or Stop again.
        this.networkObject.SendRPC(this.RPC_CLIENT_SET_HOT_TUB_ON, true, RPCRecievers.ServerAndClients, new object[]
            {
                bOn
            });
        this.SetHotTubOn_Internal(bOn);
    }

    private void SetHotTubOn_Internal(bool bOn)
    {
        this.bOn = bOn;
        if (baseParticle)
        {
            if (bOn)
            {
                baseParticle.Play();
            }
            else
            {
                baseParticle.Stop();
            }
        }
    }

    private void ClientSetHotTubOn(HawkNetReader reader, HawkRPCInfo info)
    {
        // Already applied by SetHotTubOn on the server.
        if (this.networkObject.IsServer())
        {
            return;
        }

        this.SetHotTubOn_Internal(reader.ReadBoolean());
    }
}
