/*
 * Plays an animator trigger when a player character enters a collider trigger. It will not fire
 * while the animation is playing or within half a second after it finishes. The local enter
 * handler sets the playing flag and sends an RPC to all. The RPC handler sets the flag and fires
 * the animator trigger only when the sender is the host. An animation event clears the flag and
 * records the finish time, which reopens the trigger.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;

public class HauntedCaveCardboardMonster : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_TRIGGER;

    [SerializeField] private ColliderTriggerEvent colliderTrigger;
    [SerializeField] private Animator animator;
    [SerializeField] private string triggerName;

    private float animationFinishedTime;
    private bool bAnimationPlaying;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_TRIGGER = networkObject.RegisterRPC(ClientTrigger);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        colliderTrigger.onTriggerEnter.AddListener(OnColliderTriggerEnter);
    }

    public void AnimationEvent_AnimationFinished()
    {
        animationFinishedTime = Time.time;
        bAnimationPlaying = false;
    }
    
    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Example: if the animation finished at 10.0s, an entry at 10.4s is ignored (0.4 <= 0.5),
        // while an entry at 10.6s passes.
        if (bAnimationPlaying || Time.time - animationFinishedTime <= .5f)
        {
            return;
        }
        
        PlayerCharacter playerCharacter = collider.GetComponentElseParent<PlayerCharacter>();
        if (playerCharacter)
        {
            bAnimationPlaying = true;
            // ClientTrigger accepts the call only from the host, which animates with everyone else.
            networkObject.SendRPC(RPC_CLIENT_TRIGGER, RPCRecievers.All);
        }
    }

    private void ClientTrigger(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        
        bAnimationPlaying = true;
        
        if (animator)
        {
            animator.SetTrigger(triggerName);
        }
    }
}
