using HawkNetworking;
using UnityEngine;

/// <summary>
/// An underground train car with doors on both sides. The server opens and closes them as the
/// train stops at and leaves stations, and copies the state to clients.
/// </summary>
[DisallowMultipleComponent]
public class PlayerTrainUnderground : HawkNetworkSubBehaviour
{
    private static readonly int LeftDoorsOpenID = Animator.StringToHash("bLeftDoorsOpen");
    private static readonly int RightDoorsOpenID = Animator.StringToHash("bRightDoorsOpen");

    [SerializeField]
    private Animator animator;

    private byte RPC_CLIENT_SET_DOORS_OPEN;

    private bool bLeftDoorsOpen;
    private bool bRightDoorsOpen;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_DOORS_OPEN = networkObject.RegisterRPC(ClientSetDoorsOpen);
    }

    public void SetLeftDoorsOpen(bool bOpen)
    {
        SetDoorsOpen(bOpen, bRightDoorsOpen);
    }

    public void SetRightDoorsOpen(bool bOpen)
    {
        SetDoorsOpen(bLeftDoorsOpen, bOpen);
    }

    private void SetDoorsOpen(bool bLeftOpen, bool bRightOpen)
    {
        if (bLeftDoorsOpen == bLeftOpen && bRightDoorsOpen == bRightOpen)
        {
            return;
        }

        bLeftDoorsOpen = bLeftOpen;
        bRightDoorsOpen = bRightOpen;

        if (animator)
        {
            animator.SetBool(LeftDoorsOpenID, bLeftOpen);
            animator.SetBool(RightDoorsOpenID, bRightOpen);
        }

        // Buffered, so a player who joins while the train waits at a station sees the doors open.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_DOORS_OPEN, true, RPCRecievers.EveryoneElse, bLeftOpen, bRightOpen);
        }
    }

    private void ClientSetDoorsOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        bool bLeftOpen = reader.ReadBoolean();
        bool bRightOpen = reader.ReadBoolean();
        SetDoorsOpen(bLeftOpen, bRightOpen);
    }
}
