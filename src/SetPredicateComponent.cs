/*
 * A predicate whose boolean value is set on the server and replicated by RPC. Awake hooks the
 * HawkNetworkBehaviour found on this object or a parent, registering the client RPC and capturing
 * the network object at NetworkStart. SetTrue acts only on the server: it applies the value
 * locally first, then sends it to all clients. IsTrue simply returns the stored flag, which starts
 * at its serialized value.
 */
using HawkNetworking;
using UnityEngine;

public class SetPredicateComponent : PredicateComponent
{
    [SerializeField]
    private bool bIsTrue;

    private HawkNetworkObject networkObject;

    private byte RPC_CLIENT_SET_TRUE;

    private void Awake()
    {
        HawkNetworkBehaviour networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        // Without a network behaviour, nothing registers, networkObject stays null, and SetTrue
        // does nothing.
        if (networkBehaviour)
        {
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
            networkBehaviour.networkStart.AddCallback(NetworkStart);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_TRUE = networkObject.RegisterRPC(ClientSetTrue);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void ClientSetTrue(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignore if it's a host/local rpc
        if (networkObject.IsServer())
        {
            return;
        }

        // Clients take the replicated value, while the server already stored it in SetTrue before
        // sending.
        bool bNewValue = reader.ReadBoolean();
        SetTrue_Internal(bNewValue);
    }

    public void SetTrue(bool bIsTrue, bool bReplicate = true)
    {
        // Calls made before NetworkStart, or on clients, change nothing.
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Host Set it first
        SetTrue_Internal(bIsTrue);

        if (bReplicate && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_TRUE, true, RPCRecievers.AllClients | RPCRecievers.Server, bIsTrue);
        }
    }

    private void SetTrue_Internal(bool bIsTrue)
    {
        this.bIsTrue = bIsTrue;
    }

    public override bool IsTrue()
    {
        return bIsTrue;
    }
}
