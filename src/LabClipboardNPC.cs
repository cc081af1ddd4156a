/*
 * Plays a bend-down animation on an NPC when its touch button set switches off. The server
 * triggers its own animator and sends an empty RPC to the other peers, which trigger theirs. Two
 * animation events from the clip press the button again while it is disabled and play a clipboard
 * sound attached to the clipboard object.
 */
using HawkNetworking;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
[RequireComponent(typeof(Animator))]
public class LabClipboardNPC : HawkNetworkSubBehaviour
{
    /// <summary>
    /// EMPTY PARAMS
    /// </summary>
    byte RPC_CLIENT_BEND_DOWN;

    [SerializeField]
    private TouchButtonSet interactButton;
    [SerializeField]
    private Transform clipboard;
    [SerializeField, FMODUnity.EventRef]
    private string clipBoardAnimationSound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_WobblyClipboardAnimation";

    private Animator animator;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_BEND_DOWN = networkObject.RegisterRPC(ClientBendDown);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The animator is cached here, so Play_BendDown_Internal does nothing before NetworkStart.
        animator = GetComponent<Animator>();

        if (interactButton)
        {
            interactButton.onButtonSetChanged.AddListener(OnButtonSetChanged);
        }
    }

    private void ClientBendDown(HawkNetReader reader, HawkRPCInfo info)
    {
        Play_BendDown_Internal();
    }

    private void OnButtonSetChanged(bool bOn)
    {
        if (!bOn)
        {
            Play_BendDown();
        }
    }

    private void AnimationEvent_PressButton()
    {
        // Presses only while the button reports not enabled, so an event on an already-enabled
        // button does nothing.
        if (interactButton && !interactButton.IsButtonEnabled())
        {
            interactButton.ButtonPressed();
        }
    }

    private void AnimationEvent_PlaySound()
    {
        if (clipboard)
        {
            if (string.IsNullOrEmpty(clipBoardAnimationSound))
            {
                return;
            }

            // Attached playback makes the sound follow the clipboard as it moves.
            RuntimeManager.PlayOneShotAttached(clipBoardAnimationSound, clipboard.gameObject);
        }
    }

    private void Play_BendDown()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // Others excludes the server, which triggers locally on the next line, so each peer fires
        // the trigger once.
        networkObject.SendRPC(RPC_CLIENT_BEND_DOWN, RPCRecievers.Others);
        Play_BendDown_Internal();
    }

    private void Play_BendDown_Internal()
    {
        if (animator)
        {
            animator.SetTrigger("tBendDown");
        }
    }
}
