/*
 * Server-side dispenser that spawns a bucket prefab through the attached DynamicObjectLimitSpawner
 * and tells clients to play a spawn sound. Use does nothing off the server or when the prefab or
 * spawn point is unset.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(DynamicObjectLimitSpawner))]
public class IceCreamBucketMachine : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_BUCKET_SPAWNED;

    [SerializeField]
    private GameObject bucketPrefab;

    [SerializeField]
    private Transform spawnTransform;

    [SerializeField]
    [EventRef]
    private string bucketSpawnedSound = "event:/Objects/IceCreamJob/Objects_IceCreamJob_ConeOMatic";

    [SerializeField]
    private SoundRoomData soundRoom;

    private DynamicObjectLimitSpawner limitSpawner;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_BUCKET_SPAWNED = networkObject.RegisterRPC(new HawkNetworkObject.RPCCallback(ClientOnBucketSpawned));
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Fetched at network start, so Use relies on NetworkStart having run.
        limitSpawner = GetComponent<DynamicObjectLimitSpawner>();
    }

    public void Use()
    {
        if (this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        if (!spawnTransform || !bucketPrefab)
        {
            return;
        }

        // The spawner reports its result through this callback; the RPC goes out only when it
        // hands back an object, so no sound plays when nothing spawned.
        limitSpawner.ServerSpawn(bucketPrefab, delegate (DynamicObject x)
        {
            if (x)
            {
                networkObject.SendRPC(RPC_CLIENT_ON_BUCKET_SPAWNED, RPCRecievers.AllClients);
            }
        }, spawnTransform.position, spawnTransform.rotation);
    }

    private void ClientOnBucketSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(bucketSpawnedSound))
        {
            // Plays at the machine's position, not the bucket's.
            WobblySoundRoomManager.PlayOneShot(soundRoom, bucketSpawnedSound, transform.position);
        }
    }
}
