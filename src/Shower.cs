/*
 * Keeps a shower's on/off state in step across peers. A toggle request from any peer goes to the
 * server as an RPC. The server flips bShowerOn, updates its own particle and sends the new state
 * to remote clients. Clients apply it locally without resending, because they are not the server.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ShowerInteract))]
public class Shower : HawkNetworking.HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_SHOWER_ON;

    private byte RPC_SERVER_TOGGLE_SHOWER;

    [SerializeField]
    private BaseParticle showerParticle;

    private bool bShowerOn;

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SHOWER_ON = networkObject.RegisterRPC(ClientSetShowerOn);
        RPC_SERVER_TOGGLE_SHOWER = networkObject.RegisterRPC(ServerToggleShower);
    }

    /// <summary>
    /// Entry point from the interaction. It changes no state itself; it only sends the toggle RPC,
    /// whose handler flips the state.
    /// </summary>
    public void ToggleShower(PlayerController playerController)
    {
        if (networkObject != null)
        {
            networkObject.SendRPC(RPC_SERVER_TOGGLE_SHOWER);
        }
    }

    private void ToggleShower()
    {
        if (bShowerOn)
        {
            TurnOffShower();
        }
        else
        {
            TurnOnShower();
        }
    }

    private void TurnOnShower()
    {
        bShowerOn = true;

        if (showerParticle)
        {
            showerParticle.Play();
        }

        // Only the server broadcasts, so a client that applies a received state does not echo it
        // back.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SHOWER_ON, true, HawkNetworking.RPCRecievers.RemoteClients, true);
        }
    }

    private void TurnOffShower()
    {
        bShowerOn = false;

        if (showerParticle)
        {
            showerParticle.Stop();
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SHOWER_ON, true, HawkNetworking.RPCRecievers.RemoteClients, false);
        }
    }

    private void ClientSetShowerOn(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // The server already applied the state before sending it, so a copy that reaches the
        // server is ignored.
        if (networkObject.IsServer())
        {
            return;
        }

        bool bShowerOn = reader.ReadBoolean();

        if (bShowerOn)
        {
            TurnOnShower();
        }
        else
        {
            TurnOffShower();
        }
    }

    private void ServerToggleShower(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        ToggleShower();
    }
}
