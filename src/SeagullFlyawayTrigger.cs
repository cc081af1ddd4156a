/*
 * Plays a fly-away animation on a seagull when a player character enters its trigger, with the
 * server deciding and broadcasting the event. Awake hooks network start and RPC registration on
 * the nearest HawkNetworkBehaviour. The server reacts only to the first player entry and sends an
 * RPC to itself and to other clients, and that RPC sets the animator trigger.
 */
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(Animator))]
public class SeagullFlyawayTrigger : ColliderTriggerEvent
{
    byte RPC_CLIENT_SEAGULL_TRIGGER;

    HawkNetworkObject networkObject;
    Animator animator;
    bool bServerTriggered = false;

    void Awake()
    {
        HawkNetworkBehaviour networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();

        if (networkBehaviour) {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }

        animator = GetComponent<Animator>();
    }

    void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_SEAGULL_TRIGGER = networkObject.RegisterRPC(ClientSeagullTrigger);
    }

    void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    protected override void OnTriggerEnter(Collider other)
    {
        base.OnTriggerEnter(other);

        // The flag is set only on the server, so after one broadcast the server ignores further
        // entries. Clients never reach the send because IsServer is false for them.
        if (bServerTriggered) return;

        if (other.GetComponentInParent<PlayerCharacter>()) {
            if (networkObject != null && networkObject.IsServer()) {
                bServerTriggered = true;

                networkObject.SendRPC(RPC_CLIENT_SEAGULL_TRIGGER, true, RPCRecievers.LocalAndOthers);
            }
        }
    }

    void ClientSeagullTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        if (animator) {
            animator.SetTrigger("tFlyaway");
        }
    }
}
