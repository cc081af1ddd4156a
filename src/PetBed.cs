/*
 * Links a networked pet bed to world streaming and to its house lock. Once the network starts, it
 * records which chunk the bed sits in and registers for that chunk's load and unload events. The
 * bed's GameObject is shown while the chunk is loaded and hidden while it is not. The callbacks
 * are removed on destroy. When the BuyableHouseLock on the same object reports that it has locked,
 * every pet on the bed is unassigned through the sibling PetBedActionInteract.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(PetBedActionInteract))]
[RequireComponent(typeof(BuyableHouseLock))]
public class PetBed : HawkNetworkBehaviour
{
    /// <summary>
    /// Computed once at network start. OnDestroy removes the callbacks with this same key, so a bed
    /// moved later still listens to its original chunk.
    /// </summary>
    private Vector2Int chunkPosition;
    private WorldManager worldManager;

    protected override void Awake()
    {
        base.Awake();

        BuyableHouseLock buyableHouseLock = GetComponent<BuyableHouseLock>();
        if (buyableHouseLock)
        {
            buyableHouseLock.onLocked += OnHouseLocked;
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);

        worldManager = WorldManager.Instance;
        if (worldManager != null)
        {
            worldManager.AddOnChunkLoadedCallback(chunkPosition, OnSceneChunkLoaded);
            worldManager.AddOnChunkUnloadedCallback(chunkPosition, OnSceneChunkUnloaded);

            // Applies the current state at start: if the chunk is not loaded yet, the bed is
            // hidden straight away instead of waiting for a later event.
            if(worldManager.IsChunkLoaded(chunkPosition) == false)
            {
                OnSceneChunkUnloaded(chunkPosition);
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (worldManager != null)
        {
            worldManager.RemoveOnChunkLoadedCallback(chunkPosition, OnSceneChunkLoaded);
            worldManager.RemoveOnChunkUnloadedCallback(chunkPosition, OnSceneChunkUnloaded);
        }
    }

    private void OnSceneChunkLoaded(Vector2Int chunk)
    {
        gameObject.SetActive(true);
    }

    private void OnSceneChunkUnloaded(Vector2Int chunk)
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Raised by BuyableHouseLock.onLocked, which is subscribed in Awake.
    /// </summary>
    private void OnHouseLocked()
    {
        PetBedActionInteract petBedActionInteract = GetComponent<PetBedActionInteract>();
        if (petBedActionInteract)
        {
            petBedActionInteract.EvaculateAllPets();
        }
    }
}
