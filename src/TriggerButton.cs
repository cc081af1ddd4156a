/*
 * Makes a one-shot networked button that fires a UnityEvent on the server and on every client. The
 * StaticObject's callbacks supply the network object and register the RPC. The first collision
 * triggers the button on the server, which invokes the event and broadcasts the triggered flag.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(StaticObject))]
[DisallowMultipleComponent]
public class TriggerButton : MonoBehaviour
{
    [SerializeField]
    public UnityEngine.Events.UnityEvent onTriggerButton;

    byte RPC_CLIENT_SET_TRIGGERED;

    private bool bTriggered = false;

    private StaticObject staticObject;
    private HawkNetworkObject networkObject;

    private void Awake()
    {
        staticObject = GetComponent<StaticObject>();
        if(staticObject)
        {
            staticObject.networkStart.AddCallback(NetworkStart);
            staticObject.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SET_TRIGGERED = networkObject.RegisterRPC(ClientSetTriggered);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void OnTriggered()
    {
        bTriggered = true;
        onTriggerButton?.Invoke();
    }

    public void Trigger()
    {
        // Trigger does not check bTriggered, so a direct call fires the event and the RPC again;
        // only OnCollisionEnter guards against that.
        if(networkObject != null && networkObject.IsServer())
        {
            OnTriggered();
            networkObject.SendRPC(RPC_CLIENT_SET_TRIGGERED, true, RPCRecievers.All, true);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if(bTriggered)
        {
            return;
        }

        Trigger();
    }

    private void ClientSetTriggered(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already ran OnTriggered inside Trigger.
        if(networkObject.IsServer())
        {
            return;
        }

        bTriggered = reader.ReadBoolean();
        if(bTriggered)
        {
            OnTriggered();
        }
    }

    public bool IsTriggered()
    {
        return bTriggered;
    }
}
