/*
 * Server-authoritative whoopie cushion that deflates while its stand button is held and reinflates
 * when the button is released or ReInflat is called. Only the server changes state. It stamps each
 * change with the network timestep and broadcasts it, and clients apply changes in timestep order
 * through SetDeflat_Internal, which drives the animator and fires onDeflated.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.Events;

public class WhoopieCushion : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SET_DEFLATE;

    [SerializeField]
    private StandButton standButton;
    [SerializeField]
    private Animator animator;

    public Action onDeflated;

    private bool bDeflat;
    private ulong previousDeflatTimestep;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_DEFLATE = networkObject.RegisterRPC(ClientSetDeflat);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        standButton.onButtonPressed.AddListener(OnButtonPressed);
        standButton.onButtonUnpressed.AddListener(OnButtonUnpressed);
    }
    private void OnButtonPressed()
    {
        if (animator && !bDeflat)
        {
            // normalizedTime below 1 means the current layer-0 state has not finished, so presses
            // during the reinflate animation are ignored.
            if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1.0f)
            {
                // Cant deflat while inflading
                return;
            }

            SetDeflat(true);
        }
    }
    private void OnButtonUnpressed()
    {
        SetDeflat(false);
    }
    private void ClientSetDeflat(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        ulong timeStep = reader.ReadUInt64();
        // Late, older messages are dropped so they cannot undo a newer state; equal timesteps are
        // still applied.
        if (previousDeflatTimestep > timeStep)
        {
            return;
        }

        previousDeflatTimestep = timeStep;

        // Reads must follow the send order: timestep first, then the flag.
        bool bDeflat = reader.ReadBoolean();
        SetDeflat_Internal(bDeflat);
    }
    public void ReInflat()
    {
        SetDeflat(false);
    }
    private void SetDeflat(bool bDeflat)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (this.bDeflat == bDeflat)
        {
            // Already set
            return;
        }

        // The server applies the state directly after sending, because ClientSetDeflat returns
        // early on the server.
        networkObject.SendRPC(RPC_CLIENT_SET_DEFLATE, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), bDeflat);
        SetDeflat_Internal(bDeflat);
    }
    private void SetDeflat_Internal(bool bDeflat)
    {
        this.bDeflat = bDeflat;

        if (animator)
        {
            animator.SetBool("bDeflat", bDeflat);
            // Update(0) evaluates the animator at once so the new bool takes effect without
            // waiting for the next animator update.
            animator.Update(0);
        }

        // Fires on every reinflate, on the server and on clients.
        if (!bDeflat)
        {
            // Completed deflat
            onDeflated?.Invoke();
        }
    }
}
