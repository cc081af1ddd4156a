/*
 * Secret room that, on the server, spawns the ghost gravestone one frame after it is told a miner
 * job is ready. It subscribes to that job's destroy callback and destroys the spawned gravestone
 * when the job goes away. OnDestroy and each new job remove the earlier subscription.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
public class MineSecretRoom : HawkNetworkBehaviour
{
    [SerializeField]
    private GameObject mineGhostGraveStonePrefab;

    [SerializeField]
    private Transform mineGhostGraveStoneSpawnPoint;

    private MinerJobMission currentJob;

    private HawkNetworkBehaviour mineGhostGraveInstance;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (currentJob)
        {
            currentJob.onDestroy.RemoveCallback(OnMinerJobDestroyed);
        }
    }

    public void OnReadySpawnGhostGraveStone(MinerJobMission minerJobMission)
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            // Drops the subscription to any earlier job, so only the newest job can remove the
            // gravestone.
            if (currentJob)
            {
                currentJob.onDestroy.RemoveCallback(OnMinerJobDestroyed);
            }
            currentJob = minerJobMission;
            if (currentJob)
            {
                currentJob.onDestroy.AddCallback(OnMinerJobDestroyed);
            }
            StartCoroutine(SpawnMineGhostRock());
        }
    }

    /// <summary>
    /// The spawn waits one frame; the callback keeps the instance for OnMinerJobDestroyed.
    /// </summary>
    private IEnumerator SpawnMineGhostRock()
    {
        yield return null;
        NetworkPrefab.SpawnNetworkPrefab(mineGhostGraveStonePrefab, delegate (HawkNetworkBehaviour x)
        {
            mineGhostGraveInstance = x;
        }, mineGhostGraveStoneSpawnPoint.position, mineGhostGraveStoneSpawnPoint.rotation);
    }

    private void OnMinerJobDestroyed(HawkNetworkBehaviour networkBehaviour)
    {
        if (mineGhostGraveInstance)
        {
            mineGhostGraveInstance.networkObject.Destroy();
        }
    }
}
