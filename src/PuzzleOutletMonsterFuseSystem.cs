/*
 * Checks on the server whether every fuse slot is filled and broadcasts either a complete or a
 * wrong result. On complete, peers play the success sound, trigger the animator and mark the
 * system complete and animating. The End animation event clears the animating flag, after which
 * IsComplete reports true. On wrong, peers play a sound and an animation whose Wrong event flashes
 * the particle on the first empty slot.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PuzzleOutletMonsterFuseSystem : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_COMPLETE;
    private byte RPC_CLIENT_WRONG;
    
    [SerializeField] private PuzzleOutletMonsterFusePlacement[] placements;

    [SerializeField] private Animator completeAnimator;

    [SerializeField, EventRef] private string successSound;
    [SerializeField, EventRef] private string wrongSound;
    [SerializeField] private SoundRoomData soundRoom;

    private bool bAnimating = false;
    private bool bIsComplete = false;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_COMPLETE = networkObject.RegisterRPC(ClientComplete);
        RPC_CLIENT_WRONG = networkObject.RegisterRPC(ClientWrong);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    public void Check()
    {
        // Ignored on clients and while the completion animation is running.
        if (networkObject == null || !networkObject.IsServer() || bAnimating)
        {
            return;
        }

        if (bIsComplete)
        {
            return;
        }
        
        bool bIsCorrect = true;

        if (placements != null)
        {
            for (int i = 0; i < placements.Length; i++)
            {
                // Unassigned array entries are skipped, so only assigned slots must hold a fuse; a
                // null array counts as correct.
                if (placements[i] && !placements[i].IsFusePlaced())
                {
                    bIsCorrect = false;
                    break;
                }
            }
        }

        if (bIsCorrect)
        {
            networkObject.SendRPC(RPC_CLIENT_COMPLETE, true, RPCRecievers.IncludeHost);
        }
        else
        {
            networkObject.SendRPC(RPC_CLIENT_WRONG, RPCRecievers.Others);
        }
    }

    public void AnimationEvent_Wrong()
    {
        if (placements != null)
        {
            for (int i = 0; i < placements.Length; i++)
            {
                // Only the first empty slot flashes, and the loop stops there.
                if (placements[i] && !placements[i].IsFusePlaced())
                {
                    placements[i].PlayWrongParticle();
                    return;
                }
            }
        }
    }

    public void AnimationEvent_End()
    {
        bAnimating = false;
    }
    
    private void ClientComplete(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(successSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, successSound, transform.position);
        }

        // Both flags are set only when an animator is assigned; without one, the system never
        // reports complete.
        if (completeAnimator)
        {
            completeAnimator.SetTrigger("tComplete");
            bAnimating = true;
            bIsComplete = true;
        }
    }

    private void ClientWrong(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(wrongSound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoom, wrongSound, transform.position);
        }
        
        if (completeAnimator)
        {
            completeAnimator.SetTrigger("tWrong");
        }
    }

    public bool IsComplete()
    {
        // Reports complete only after the End animation event, so the reward interaction stays
        // unavailable while the animation plays.
        return bIsComplete && !bAnimating;
    }
}
