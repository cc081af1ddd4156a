/*
 * Rewards are handed out in two ways. ServerReward runs only on the server and acts by reward
 * type: money bags and money are handled there, and unlock rewards are sent by RPC to the peer
 * that owns each player. That peer looks up the RewardData by asset id and unlocks it locally
 * through IRewardLocal. A client can also call ClientRequestReward, which asks the server to check
 * that the client owns the player and then call the RewardData's own Reward. Both RPCs carry a
 * player network ID followed by an asset GUID, and the readers take them in that order.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// Hands out job and mission rewards on the server: money bags are spawned, money is paid, and
/// unlock rewards (clothes, vehicles, pets) are sent to each player's owner to unlock locally.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.Everytime)]
[DisallowMultipleComponent]
public class RewardManager : StaticObject
{
    private byte RPC_SERVER_REQUEST_REWARD;
    private byte RPC_CLIENT_REWARD_LOCAL;

    [SerializeField]
    private GameObject moneyBagPrefab;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        // Each RPC gets a byte id here, and SendRPC uses that id to reach the matching handler.
        RPC_SERVER_REQUEST_REWARD = networkObject.RegisterRPC(ServerRequestReward);
        RPC_CLIENT_REWARD_LOCAL = networkObject.RegisterRPC(ClientRewardLocal);
    }

    public void ServerReward(PlayerController playerController, RewardType rewardType, params object[] args)
    {
        // A single player is wrapped in a one-element array, so both overloads share the same
        // checks.
        ServerReward(new PlayerController[] { playerController }, rewardType, args);
    }

    /// <summary>
    /// Money and MoneyBag take the amount first; a money bag may then take a position and a rotation
    /// (without them it drops two units above the player). The unlock types take their RewardData.
    /// </summary>
    public void ServerReward(IList<PlayerController> playerControllers, RewardType rewardType, params object[] args)
    {
        // Every reward type reads args[0], so empty args give nothing at all. On a client this
        // call does nothing.
        if (networkObject == null || !networkObject.IsServer() || playerControllers == null || args == null || args.Length == 0)
        {
            return;
        }

        foreach (PlayerController playerController in playerControllers)
        {
            if (!playerController)
            {
                continue;
            }

            switch (rewardType)
            {
                case RewardType.MoneyBag:
                    // The casts unbox, so args[0] must be a boxed int and args[1] a boxed Vector3.
                    // For example, (100, pos) drops a bag of 100 at pos with no rotation, and
                    // (100) drops it above the player.
                    ServerSpawnMoneyBag(playerController, (int)args[0],
                        args.Length > 1 ? (Vector3?)args[1] : null,
                        args.Length > 2 ? (Quaternion)args[2] : Quaternion.identity);
                    break;
                case RewardType.Money:
                    PlayerControllerEmployment employment = playerController.GetPlayerControllerEmployment();
                    if (employment)
                    {
                        employment.UpdateMoney((int)args[0]);
                    }
                    break;
                case RewardType.Clothes:
                case RewardType.Vehicle:
                case RewardType.Pet:
                    // The same args serve several players, and each one gets its own RPC.
                    RewardData rewardData = args[0] as RewardData;
                    if (rewardData && playerController.networkObject != null)
                    {
                        // Only the owner's peer receives this, so the unlock happens where that
                        // player is controlled.
                        networkObject.SendRPC(RPC_CLIENT_REWARD_LOCAL, playerController.networkObject.GetOwner(),
                            playerController.networkObject.GetNetworkID(), rewardData.GetAssetid());
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// A client asks the server to hand out a reward that only the server can give (a money bag).
    /// </summary>
    public void ClientRequestReward(PlayerController localPlayerController, RewardData rewardData)
    {
        if (networkObject == null || !localPlayerController || !rewardData || localPlayerController.networkObject == null)
        {
            return;
        }

        // Only the ids are sent. The server resolves them again and does not trust the client's
        // objects.
        networkObject.SendRPC(RPC_SERVER_REQUEST_REWARD, RPCRecievers.Server,
            localPlayerController.networkObject.GetNetworkID(), rewardData.GetAssetid());
    }

    private void ServerSpawnMoneyBag(PlayerController playerController, int money, Vector3? position, Quaternion rotation)
    {
        // A zero or negative amount spawns no bag at all.
        if (!moneyBagPrefab || money <= 0)
        {
            return;
        }

        if (!position.HasValue)
        {
            Transform playerTransform = playerController.GetPlayerTransform();
            if (!playerTransform)
            {
                return;
            }
            position = playerTransform.position + Vector3.up * 2f;
        }

        // The amount is set in the spawn callback, and the lambda captures it. If the spawned
        // object has no MoneyBag, it stays empty.
        NetworkPrefab.SpawnNetworkPrefab(moneyBagPrefab, x =>
        {
            MoneyBag moneyBag = x ? x.GetComponentInChildren<MoneyBag>() : null;
            if (moneyBag)
            {
                moneyBag.SetMoney(money);
            }
        }, position, rotation);
    }

    private void ServerRequestReward(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
            return;

        // These reads follow the write order of ClientRequestReward: the network ID first, then
        // the GUID.
        uint playerControllerNetworkID = reader.ReadUInt32();
        Guid assetId = reader.ReadGUID();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        // A client may only ask for its own players.
        if (!playerController || playerController.networkObject.GetOwner() != info.sender)
            return;

        // An unknown asset id is ignored.
        RewardData rewardData = UnitySingleton<RewardManagerDatabase>.Instance.GetRewardData(assetId);
        if (rewardData)
        {
            rewardData.Reward(new PlayerController[] { playerController });
        }
    }

    private void ClientRewardLocal(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerControllerNetworkID = reader.ReadUInt32();
        Guid assetId = reader.ReadGUID();

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(playerControllerNetworkID);
        // Reward data that does not implement IRewardLocal gives nothing here. This handler does
        // not check whether the sender is the host.
        IRewardLocal rewardLocal = UnitySingleton<RewardManagerDatabase>.Instance.GetRewardData(assetId) as IRewardLocal;
        if (playerController && rewardLocal != null)
        {
            rewardLocal.RewardLocal(playerController);
        }
    }
}
