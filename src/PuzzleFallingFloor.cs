/*
 * Floor tile that drops when touched, with the server in charge. A collision from anything other
 * than a PuzzleFallingFloorDynamic either starts a pre-fall animation, whose event later calls
 * Fall, or calls Fall at once when there is no animator. On the server, Fall runs once: it spawns
 * the dynamic falling block at the tile's pose, sends clients the block's network ID, destroys the
 * tile after 0.5 s and raises onFall. Clients wait until that block exists before hiding the tile
 * and playing the drop sound.
 */
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class PuzzleFallingFloor : StaticObject
{
    [SerializeField]
    [EventRef]
    private string replaceSound = "event:/Objects/Temple/Objects_FloorTile_Drop";

    /// <summary>
    /// When false, collisions are ignored and only Fall(true) can drop the tile.
    /// </summary>
    [SerializeField]
    private bool bUnstable = true;

    [SerializeField]
    private GameObject dynamicFallingBlock;

    [SerializeField]
    private string animationTriggerPreFall = "tFall";

    [SerializeField]
    private SoundRoomData soundRoom;

    [SerializeField]
    private Animator animator;

    public Action<PuzzleFallingFloor> onFall;

    /// <summary>
    /// Latch so Fall replaces the tile at most once.
    /// </summary>
    private bool bReplace;

    private bool bAnimationPlayed;

    byte RPC_CLIENT_REPLACE;
    byte RPC_CLIENT_ANIMATION_PRE_FALL;

    protected override void Awake()
    {
        base.Awake();
        if(animator)
        {
            // Makes the animator evaluate its state once right away in Awake.
            animator.Update(0.0f);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
        RPC_CLIENT_ANIMATION_PRE_FALL = networkObject.RegisterRPC(ClientAnimationPreFall);
    }

    public void Fall(bool bOverride = false)
    {
        // Client calls, including ones from collisions or animation events, stop here.
        if (bReplace || networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (!bUnstable && !bOverride)
        {
            return;
        }

        bReplace = true;

        if (dynamicFallingBlock)
        {
            // The callback destroys the tile even when no behaviour comes back; clients are told
            // only when there is one.
            NetworkPrefab.SpawnNetworkPrefab(dynamicFallingBlock, networkBehaviour =>
            {
                if (networkBehaviour)
                {
                    networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.ToAllClients, networkBehaviour.networkObject.GetNetworkID());
                }

                networkObject.Destroy(0.5f);
            },
            transform.position, 
            transform.rotation);
        }

        if (onFall != null)
        {
            onFall.Invoke(this);
        }
    }

    // AnimationEvent
    private void AnimationEvent_Fall()
    {
        Fall();
    }
    private void AnimationPreFall_Internal()
    {
        if (animator)
        {
            animator.SetTrigger(animationTriggerPreFall);
        }
    }
    private void AnimationPreFall()
    {
        // The latch keeps repeated collisions from restarting the pre-fall animation.
        if (networkObject == null || !networkObject.IsServer() || bAnimationPlayed)
        {
            return;
        }

        bAnimationPlayed = true;

        // The server plays the animation locally and sends it to the other clients, so every peer
        // plays it once.
        networkObject.SendRPC(RPC_CLIENT_ANIMATION_PRE_FALL, RPCRecievers.ToClientNotSelf);
        AnimationPreFall_Internal();
    }

    // Collider
    private void OnCollisionEnter(Collision collision)
    {
        if (bUnstable)
        {
            // Ignores hits from a falling-floor dynamic piece, found on the collider or a parent.
            PuzzleFallingFloorDynamic puzzleFallingFloorDynamic = UnityExtensions.GetComponentElseParent<PuzzleFallingFloorDynamic>(collision.collider);
            if (puzzleFallingFloorDynamic)
            {
                return;
            }
            else
            {
                if(animator)
                {
                    AnimationPreFall();
                }
                else  
                {
                    Fall();
                }
            }
        }
    }

    private void ClientAnimationPreFall(HawkNetReader reader, HawkRPCInfo info)
    {
        AnimationPreFall_Internal();
    }

    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        // Network ID of the spawned block, as written by the server in Fall.
        uint networkID = reader.ReadUInt32();

        // Hiding waits for the replacement to exist on this client, so the tile and the block are
        // not both missing.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, networkBehaviour =>
        {
            gameObject.SetActive(false);

            if (!string.IsNullOrEmpty(replaceSound))
            {
                WobblySoundRoomManager.PlayOneShot(soundRoom, replaceSound, transform.position);
            }
        }));
    }
};
