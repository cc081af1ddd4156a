/*
 * Unlocks clothing rewards through a server RPC. Awake attaches to the network callbacks of a
 * HawkNetworkBehaviour on the same object. A local interaction sends the player's ID to the
 * server, which checks ownership and grants every listed reward.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class UnlockClothesActionInteract : ActionInteract
{
    private byte RPC_SERVER_INTERACT;

    [SerializeField]
    private RewardClothesData[] rewards;

    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;

    protected virtual void Awake()
    {
        // Looks only on this object; without a network behaviour no RPC is registered,
        // networkObject stays null and OnInteract sends nothing.
        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }
    }

    /// <summary>
    /// Runs in the editor when the component is added or reset, and adds StaticObject when neither
    /// this object nor a parent has a HawkNetworkBehaviour.
    /// </summary>
    private void Reset()
    {
        if(!gameObject.GetComponentElseParent<HawkNetworkBehaviour>())
        {
            gameObject.AddComponent<StaticObject>();
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_INTERACT = networkObject.RegisterRPC(ServerInteract);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }
    protected override void OnInteract(PlayerController playerController)
    {
        // Only the local player's instance sends the request, so the reward is requested once per
        // interaction.
        if(playerController.IsLocal())
        {
            if (networkObject != null)
            {
                networkObject.SendRPC(RPC_SERVER_INTERACT, RPCRecievers.Server, playerController.networkObject.GetNetworkID());
            }
        }
    }
    /// <summary>
    /// Available while any reward is still locked for this player; a null array gives false.
    /// </summary>
    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (rewards != null)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                if (!rewards[i].IsRewardAlreadyUnlocked(playerController))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The same ownership rule as the other server handlers applies. Each non-null reward receives
    /// a one-element array holding the player.
    /// </summary>
    private void ServerInteract(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        if(playerController && playerController.networkObject.GetOwner() == info.sender && rewards != null)
        {
            for(int i = 0; i < rewards.Length; i ++)
            {
                if (rewards[i])
                {
                    rewards[i].Reward(new[] { playerController });
                }
            }
        }
    }
}
