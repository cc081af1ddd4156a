/*
 * Tracks which tunnel trigger volumes an object currently overlaps and reduces them to one
 * in-tunnel state made of a reverb flag and a tunnel id. TunnelTrigger calls OnEnteredTunnel and
 * OnExitedTunnel, and the state changes only on the first entry and on the last exit.
 * SetIsInTunnel stores the state, broadcasts it to clients when running on the server, and raises
 * onEnterTunnel or onExitTunnel. Clients apply the broadcast state through the RPC whose id is set
 * only in RegisterRPCs.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class TunnelComponent : HawkNetworkSubBehaviour
{
    public HawkAction onEnterTunnel = new HawkAction();
    public HawkAction onExitTunnel = new HawkAction();

    /// <summary>
    /// Holds one entry per enter call, and the tunnel state follows only the change between empty
    /// and non-empty. Example: enter A gives count 1 and the state takes A's reverb and id; enter B
    /// gives count 2 with no change; exit A gives count 1 with no change; exit B gives count 0 and
    /// leaves the tunnel. So the id stays A's while the object is inside B.
    /// </summary>
    private List<TunnelTrigger> tunnels = new List<TunnelTrigger>();

    private byte RPC_CLIENT_TUNNEL_STATE;

    private bool bInTunnel;
    private bool bUseReverb;
    private byte tunnelid;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TUNNEL_STATE = networkObject.RegisterRPC(ClientTunnelState);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void OnDisable()
    {
        // Disabling forgets all overlaps and leaves the tunnel state. The count check keeps an
        // object that was in no tunnel from firing onExitTunnel or sending an RPC.
        if (tunnels.Count > 0)
        {
            tunnels.Clear();

            SetIsInTunnel(false, false);
        }
    }

    /// <summary>
    /// Editor reset puts the object on the Tunnel layer and fits a trigger box around every
    /// renderer under the parent.
    /// </summary>
    private void Reset()
    {
        gameObject.layer = LayerMask.NameToLayer("Tunnel");

        Transform parent = transform.parent;

        if (parent)
        {
            Renderer[] renderers = parent.GetComponentsInChildren<Renderer>();

            // Start from the first renderer's bounds so the box covers only the renderers and not
            // the world origin.
            Bounds bounds = renderers.Length > 0 ? renderers[0].bounds : new Bounds();

            foreach (Renderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }

            BoxCollider boxCollider = gameObject.GetOrAddComponent<BoxCollider>();

            if (boxCollider)
            {
                boxCollider.center = bounds.center;
                boxCollider.size = bounds.size;

                boxCollider.isTrigger = true;
            }
        }
        else
        {
            Debug.LogError("Tunnel Component doesn't have a parent so we cannot auto generate collider");
        }
    }

    public void OnEnteredTunnel(TunnelTrigger tunnel)
    {
        tunnels.Add(tunnel);

        if (tunnels.Count == 1)
        {
            SetIsInTunnel(true, tunnel.IsUseReverb(), tunnel.GetTunnelID());
        }
    }

    public void OnExitedTunnel(TunnelTrigger tunnel)
    {
        tunnels.Remove(tunnel);

        if (tunnels.Count == 0)
        {
            SetIsInTunnel(false, tunnel.IsUseReverb(), 0);
        }
    }

    private void SetIsInTunnel(bool bInTunnel, bool bUseReverb, byte tunnelid = 0)
    {
        this.bInTunnel = bInTunnel;
        this.bUseReverb = bUseReverb;
        this.tunnelid = tunnelid;

        // Only the server broadcasts. The values go out in the order bool, bool, byte, which is
        // the order ClientTunnelState reads them back.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_TUNNEL_STATE, true, RPCRecievers.AllClients, bInTunnel, bUseReverb, tunnelid);
        }

        if (bInTunnel)
        {
            onEnterTunnel?.Invoke();
        }
        else
        {
            onExitTunnel?.Invoke();
        }
    }

    private void ClientTunnelState(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied this state in SetIsInTunnel, so it skips the broadcast if it
        // reaches the server.
        if (networkObject.IsServer())
        {
            return;
        }

        SetIsInTunnel(reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadByte());
    }

    public bool IsInTunnel()
    {
        return bInTunnel;
    }

    public bool IsUseReverb()
    {
        return bUseReverb;
    }

    public byte GetTunnelID()
    {
        return tunnelid;
    }
}
