/*
 * Mine-cart track piece that joins the network lifecycle of the nearest HawkNetworkBehaviour in
 * its parents. It stores the network object passed in at network start. Its PlaySound method plays
 * the coming-in-empty or leaving-full FMOD one-shot attached to the mine cart.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class MineTrack : MonoBehaviour
{
    /// <summary>
    /// Selects which one-shot PlaySound plays; it is backed by a byte.
    /// </summary>
    private enum MineTrackOneShot : byte
    {
        CommingInEmptySound,
        LeavingFullOfGems
    }

    [SerializeField]
    [FMODUnity.EventRef]
    private string commingInEmptySound = "event:/Objects/Mine/Objects_MineCart_Machine_ComingInEmpty";

    [SerializeField]
    [FMODUnity.EventRef]
    private string leavingFullOfGems = "event:/Objects/Mine/Objects_MineCart_Machine_LeavingFullOfGems";

    [SerializeField]
    private GameObject mineCart;

    private HawkNetworkObject networkObject;

    private void Awake()
    {
        // Found in the parents because this is a MonoBehaviour. Without such a parent, the
        // callbacks are never registered and networkObject stays null.
        HawkNetworkBehaviour networkBehaviour = GetComponentInParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void PlaySound(MineTrackOneShot mineTrackOneShot)
    {
        // Without a cart to attach to, no sound plays.
        if (!mineCart)
        {
            return;
        }

        switch (mineTrackOneShot)
        {
            case MineTrackOneShot.CommingInEmptySound:
                FMODUnity.RuntimeManager.PlayOneShotAttached(commingInEmptySound, mineCart);
                break;
            case MineTrackOneShot.LeavingFullOfGems:
                FMODUnity.RuntimeManager.PlayOneShotAttached(leavingFullOfGems, mineCart);
                break;
        }
    }
}
