/*
 * Plays a swing animation when a player steps on the trigger and loops a sound on every client
 * while the animation asks for it. The animator runs only on the server. Its animation events send
 * an RPC that starts or stops an FMOD event instance on each client. bAnimationPlaying allows only
 * one delayed start at a time; the Finished event clears it and starts another round if players
 * are still overlapping.
 */
using FMOD.Studio;
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class LabSwing : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_LOOP_SOUND;

    [SerializeField]
    [EventRef]
    private string loopSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_MoveScales";
    [SerializeField]
    private WobblyPlayerCharacterTrigger characterTrigger;
    [SerializeField]
    private Transform soundTransform;

    /// <summary>
    /// Set when the 1 second delay begins, so new entries during the delay or the animation do not
    /// queue extra starts.
    /// </summary>
    private bool bAnimationPlaying;
    private Animator animator;

    private EventInstance eventInstance;

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Subscribes to the trigger unconditionally, so characterTrigger must be assigned.
        characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;

        animator = GetComponent<Animator>();
        // Enables the animator only on the server, so the animation events and the sound RPCs they
        // send run there alone.
        animator.enabled = networkObject.IsServer();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_LOOP_SOUND = networkObject.RegisterRPC(ClientLoopSound);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();


        // On destroy the sound is stopped at once, with no fade-out, and its handle is released.
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
            eventInstance.release();
        }
    }

    #region Character Trigger

    private void OnServerPlayerEnter(PlayerCharacter character)
    {
        PlayAnimation_Delay();
    }

    #endregion

    #region Animation

    private void PlayAnimation_Delay()
    {
        if (!bAnimationPlaying)
        {
            bAnimationPlaying = true;

            StartCoroutine(Wait());
        }
    }

    private IEnumerator Wait()
    {
        yield return new WaitForSeconds(1.0f);

        PlayAnimation();
    }

    private void PlayAnimation()
    {
        if (animator)
        {
            animator.SetTrigger("tPlay");
        }
        bAnimationPlaying = true;
    }

    /// <summary>
    /// Called by the animation when it ends; re-triggering goes through the same 1 second delay.
    /// </summary>
    private void AnimationEvent_Finished()
    {
        bAnimationPlaying = false;

        // Triggered players while playing?
        if (characterTrigger && characterTrigger.GetOverlappingPlayers().Count > 0)
        {
            // Trigger again
            PlayAnimation_Delay();
        }
    }

    #endregion

    #region Sound

    private void AnimationEvent_PlaySound()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        // Sends true to every receiver to start the loop; AnimationEvent_StopSound sends false to
        // stop it.
        networkObject.SendRPC(RPC_CLIENT_LOOP_SOUND, RPCRecievers.All, true);
    }

    private void AnimationEvent_StopSound()
    {
        if (networkObject == null || !networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_LOOP_SOUND, RPCRecievers.All, false);
    }

    #endregion

    #region RPC

    private void ClientLoopSound(HawkNetReader reader, HawkRPCInfo info)
    {
        var bLoop = reader.ReadBoolean();
        if (bLoop)
        {
            // An instance is created only when none is valid and a soundTransform exists, so
            // repeated start messages do not stack sounds.
            if (!eventInstance.isValid())
            {
                if (soundTransform)
                {
                    eventInstance = RuntimeManager.CreateInstance(loopSound);
                    RuntimeManager.AttachInstanceToGameObject(eventInstance, soundTransform);
                    eventInstance.start();
                }
            }
        }
        else
        {
            if (eventInstance.isValid())
            {
                eventInstance.stop(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
                eventInstance.release();
                // clearHandle makes isValid false, so the next start message creates a fresh
                // instance.
                eventInstance.clearHandle();
            }
        }
    }

    #endregion
}
