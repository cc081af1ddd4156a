/*
 * A dig spot that, once the mission's codes are correct, lets a player spawn a treasure object
 * carrying a reward, at most once per 60 seconds. Interacting sends a request to the server. The
 * server checks the cooldown again, stamps the time, passes that timestamp to the other peers and
 * spawns the TreasureDug prefab with dynamicPrefab's DynamicObject as its reward. Timesteps are
 * treated as milliseconds and divided by 1000 before being compared with NextDigTime.
 */
using HawkNetworking;
using UnityEngine;

public class ObservatoryMoonBootsDig : ActionInteract, IHawkNetworkSubBehaviour
{
    private const float NextDigTime = 60f;

    private byte RPC_SERVER_DIG;
    private byte RPC_CLIENT_DIG;

    [SerializeField]
    private GameObject dynamicPrefab = null;
    [SerializeField]
    private TreasureDug treasureDugPrefab = null;
    [SerializeField]
    private Transform treasureSpawnPoint = null;

    private HawkNetworkObject networkObject = null;

    private ulong lastDugTimestep = 0;
    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_DIG = networkObject.RegisterRPC(ServerDig);
        RPC_CLIENT_DIG = networkObject.RegisterRPC(ClientDig);
    }
    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        // Backdate by 60 000 ms; because the check uses <=, a gap of exactly 60 000 still blocks,
        // so the first dig opens after about one more second.
        lastDugTimestep = HawkNetworkManager.DefaultInstance.GetTimestep() - (ulong)(NextDigTime * 1000f);
    }
    public void NetworkPost(HawkNetworkObject networkObject)
    {

    }

    protected override void OnInteract(PlayerController playerController)
    {
        if (networkObject is null) return;

        if (!networkObject.IsServer())
        {
            // A client stamps locally so that IsAvaliableToEnter hides the dig at once, before the
            // server's timestamp arrives.
            lastDugTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();
        }

        networkObject.SendRPC(RPC_SERVER_DIG, RPCRecievers.Server);
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        if (!base.IsAvaliableToEnter(playerController)) return false;

        // Integer division truncates, so 60 999 ms gives 60 and is still blocked, while 61 000 ms
        // gives 61 and passes.
        if ((HawkNetworkManager.DefaultInstance.GetTimestep() - lastDugTimestep) / 1000 <= NextDigTime) return false;

        WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();

        if (observatoryMission && observatoryMission.HasDoneCorrectCodes())
        {
            return true;
        }
        return false;
    }

    private void ServerDig(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server repeats the cooldown check because the request comes from a client's
        // interaction.
        if ((HawkNetworkManager.DefaultInstance.GetTimestep() - lastDugTimestep) / 1000 <= NextDigTime) return;

        if (!networkObject.IsServer()) return;

        lastDugTimestep = HawkNetworkManager.DefaultInstance.GetTimestep();
        // Others receive the server's exact timestamp so their cooldowns line up with it.
        networkObject.SendRPC(RPC_CLIENT_DIG, true, RPCRecievers.Others, lastDugTimestep);

        if(!treasureSpawnPoint)
        {
            // Fall back to this object's own transform when no spawn point is set.
            treasureSpawnPoint = transform;
        }

        if (treasureSpawnPoint && dynamicPrefab && treasureDugPrefab)
        {
            // The reward is the DynamicObject component on dynamicPrefab; a prefab without one
            // spawns nothing.
            DynamicObject dynamicObjectPrefab = dynamicPrefab.GetComponent<DynamicObject>();
            if (dynamicObjectPrefab)
            {
                // Spawn Moon Boots
                NetworkPrefab.SpawnNetworkPrefab(treasureDugPrefab.gameObject, (HawkNetworkBehaviour x) =>
                {
                    // This callback configures the spawned behaviour, and rewards are set only
                    // when it is a TreasureDug.
                    if (x is TreasureDug treasureDug)
                    {
                        TreasureDugReward treasureDugReward = new TreasureDugReward();
                        treasureDugReward.dynamicObjectPrefab = dynamicObjectPrefab;
                        treasureDug.SetRewards(new TreasureDugReward[] { treasureDugReward });
                    }
                }
                , treasureSpawnPoint.position, treasureSpawnPoint.rotation, null, true, true);
            }
        }
    }

    private void ClientDig(HawkNetReader reader, HawkRPCInfo info)
    {
        lastDugTimestep = reader.ReadUInt64();
    }
}
