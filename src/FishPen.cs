/*
 * Shows caught fish in a fixed set of display slots, reusing the slots in turn. The server picks
 * the next slot, tells clients which slot, fish area and catchable to show, and spawns the same
 * fish locally. Clients look up the area by its unique ID and the catchable by its index before
 * spawning. Spawning loads the catchable's static prefab asynchronously under the slot's parent
 * and releases whatever fish held that slot before.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public class FishPen : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SPAWN_FISH;

    [SerializeField]
    private FishPenFish[] fishParents;

    private GameObject[] spawnedFishes;
    /// <summary>
    /// Next slot for the server to fill. It wraps to 0 after the last slot, so with 3 slots the
    /// fourth fish replaces the first.
    /// </summary>
    private int spawnedFishIndex = 0;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SPAWN_FISH = networkObject.RegisterRPC(ClientSpawnFish);
    }

    public void ServerSpawnFish(FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        if (fishParents == null || fishParents.Length == 0)
        {
            return;
        }

        if (networkObject == null)
        {
            return;
        }

        if (!networkObject.IsServer())
        {
            return;
        }

        if (spawnedFishIndex >= fishParents.Length)
        {
            spawnedFishIndex = 0;
        }

        // The payload order is slot byte, area unique ID, catchable index; ClientSpawnFish reads
        // them back in that same order.
        networkObject.SendRPC(RPC_CLIENT_SPAWN_FISH, RPCRecievers.TargetAllClient, (byte)spawnedFishIndex, fishAreaScriptableObject.GetUniqueID(), (sbyte)fishAreaScriptableObject.GetFishCatchableIndex(fishCatchableScriptableObject));
        SpawnFish_Internal(spawnedFishIndex, fishAreaScriptableObject, fishCatchableScriptableObject);
        spawnedFishIndex++;
    }

    private void SpawnFish_Internal(int spawnIndex, FishAreaScriptableObject fishAreaScriptableObject, FishCatchableScriptableObject fishCatchableScriptableObject)
    {
        // The array is sized to the slot count on first use, on the server and on clients alike.
        if (spawnedFishes == null)
        {
            spawnedFishes = new GameObject[fishParents.Length];
        }

        if (spawnIndex < 0)
        {
            return;
        }

        if (spawnIndex >= spawnedFishes.Length)
        {
            return;
        }

        if (!fishCatchableScriptableObject)
        {
            return;
        }

        if (!fishParents[spawnIndex].parent)
        {
            return;
        }

        // The load completes later. The slot's previous fish is released only when the load
        // succeeds, so a failed load keeps the old fish in place.
        fishCatchableScriptableObject.GetStaticPrefab().InstantiateAsync(fishParents[spawnIndex].parent, true).Completed += (AsyncOperationHandle<GameObject> handle) =>
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                if (spawnedFishes[spawnIndex])
                {
                    Addressables.ReleaseInstance(spawnedFishes[spawnIndex]);
                }

                GameObject instance = handle.Result;
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                spawnedFishes[spawnIndex] = instance;
                if (fishParents[spawnIndex].animator)
                {
                    fishParents[spawnIndex].animator.enabled = true;
                }
            }
        };
    }

    private void ClientSpawnFish(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        byte spawnIndex = reader.ReadByte();

        FishAreaScriptableObject fishAreaScriptableObject = UnitySingleton<FishingSystem>.Instance.GetFishAreaByUniqueID(reader.ReadUInt32());
        if (!fishAreaScriptableObject)
        {
            return;
        }

        FishCatchableScriptableObject fishCatchableScriptableObject = fishAreaScriptableObject.GetFishCatchableByIndex(reader.ReadByte());
        if (!fishCatchableScriptableObject)
        {
            return;
        }

        SpawnFish_Internal(spawnIndex, fishAreaScriptableObject, fishCatchableScriptableObject);
    }
}
