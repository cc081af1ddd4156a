/// <summary>
/// Sets an Animator trigger parameter once, the first time a player character touches a referenced
/// collider trigger. The server detects the touch and relays it to the other peers by RPC.
/// RegisterRPCs stores the id that ServerTrigger sends and ClientTrigger handles, and the server
/// only listens to the collider trigger after NetworkStart.
/// </summary>
public class SetAnimatorTriggerParamCharacterTrigger : HawkNetworking.HawkNetworkSubBehaviour
{
    [UnityEngine.SerializeField]
    private ColliderTriggerEvent colliderTrigger;
    [UnityEngine.SerializeField]
    private UnityEngine.Animator animator;
    [UnityEngine.SerializeField]
    private string triggerName;

    /// <summary>
    /// RPC id returned by RegisterRPC; it must be assigned before ServerTrigger sends with it.
    /// </summary>
    private byte RPC_CLIENT_TRIGGER;

    /// <summary>
    /// Once set it is never cleared here, so later touches on the server are ignored.
    /// </summary>
    private bool bServerTriggered;

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            // Only the server subscribes, so clients never act on a touch themselves and wait for
            // the RPC.
            colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEntered);
        }
    }

    private void OnColliderTriggerEntered(ColliderTriggerEvent triggerEvent, UnityEngine.Collider collider)
    {
        if (bServerTriggered)
        {
            return;
        }

        // Any collider whose GameObject or parent has a PlayerCharacter counts as a touch.
        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            ServerTrigger();
        }
    }

    private void ServerTrigger()
    {
        bServerTriggered = true;
        if (animator)
        {
            animator.SetTrigger(triggerName);
        }
        // Sent only to the other peers; the server sets its own animator above.
        networkObject.SendRPC(RPC_CLIENT_TRIGGER, true, HawkNetworking.RPCRecievers.Others);
    }

    private void ClientTrigger(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        // Ignores the RPC unless the host sent it.
        if (!info.sender.IsHost)
        {
            return;
        }

        if (animator)
        {
            animator.SetTrigger(triggerName);
        }
    }
}
