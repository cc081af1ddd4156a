using HawkNetworking;
using UnityEngine;

/// <summary>
/// The dug-up mound left where treasure was found. The server spawns its rewards out of it, each
/// thrown up and outwards so they spread around the hole.
/// </summary>
[DisallowMultipleComponent]
public class TreasureDug : HawkNetworkBehaviour
{
    [SerializeField]
    private Transform rewardSpawnPoint;
    [SerializeField]
    private float rewardUpSpeed = 5.0f;
    [SerializeField]
    private float rewardOutSpeed = 1.5f;

    /// <summary>
    /// Server only; each reward is spawned once, when it is handed over.
    /// </summary>
    public void SetRewards(TreasureDugReward[] rewards)
    {
        if (networkObject == null || !networkObject.IsServer() || rewards == null)
        {
            return;
        }

        Transform spawnTransform = rewardSpawnPoint ? rewardSpawnPoint : transform;
        for (int i = 0; i < rewards.Length; i++)
        {
            TreasureDugReward reward = rewards[i];
            if (reward == null || !reward.dynamicObjectPrefab)
            {
                continue;
            }

            // Rewards fan out evenly around the hole; a single reward goes straight up.
            Vector3 outwards = rewards.Length > 1 ? Quaternion.Euler(0.0f, 360.0f * i / rewards.Length, 0.0f) * spawnTransform.forward : Vector3.zero;
            Vector3 velocity = Vector3.up * rewardUpSpeed + outwards * rewardOutSpeed;
            NetworkPrefab.SpawnNetworkPrefab(reward.dynamicObjectPrefab.gameObject, (x) =>
            {
                if (x)
                {
                    Rigidbody rigidbody = x.GetComponent<Rigidbody>();
                    if (rigidbody)
                    {
                        rigidbody.velocity = velocity;
                    }
                }
            }, spawnTransform.position, spawnTransform.rotation, null, true, true, false, true);
        }
    }
}
