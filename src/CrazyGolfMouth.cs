/*
 * Opens and closes a door on a fixed interval, run only by the server and only while the object's
 * world chunk is loaded. NetworkStart registers chunk load and unload callbacks for the chunk
 * under the object and applies the chunk's current state at once. Those callbacks switch transform
 * syncing on every peer and switch this component's Update on the server.
 */
using UnityEngine;
using HawkNetworking;

/// <summary>
/// 
/// Toggles the door every "timeTillDoorToggle"
/// 
/// </summary>

[DisallowMultipleComponent]
public class CrazyGolfMouth : HawkNetworkSubBehaviour
{
    [SerializeField]
    private float timeTillDoorToggle = 1f;
    
    [SerializeField] 
    private AutomaticSingleDoor singleDoor;

    private float time;
    
    private HawkTransformSync transformSync;
    /// <summary>
    /// Computed once in NetworkStart and reused in OnDestroy, so the callbacks are removed from the
    /// same chunk they were added to, even if the object has moved since.
    /// </summary>
    private Vector2Int chunkPosition;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        enabled = networkObject.IsServer();

        chunkPosition = WorldManager.WorldToChunkSpace(transform.position);

        transformSync = GetComponent<HawkTransformSync>();

        if (WorldManager.Instance)
        {
            WorldManager.Instance.AddOnChunkLoadedCallback(chunkPosition, ChunkLoaded);
            WorldManager.Instance.AddOnChunkUnloadedCallback(chunkPosition, ChunkUnloaded);

            if (WorldManager.Instance.IsChunkLoaded(chunkPosition))
            {
                ChunkLoaded(chunkPosition);
                return;
            }

            ChunkUnloaded(chunkPosition);
        }
    }

    private void OnDestroy()
    {
        if (WorldManager.Instance)
        {
            WorldManager.Instance.RemoveOnChunkLoadedCallback(chunkPosition, ChunkLoaded);
            WorldManager.Instance.RemoveOnChunkUnloadedCallback(chunkPosition, ChunkUnloaded);
        }
    }
    
    private void ChunkLoaded(Vector2Int chunkPos)
    {
        if (transformSync)
        {
            transformSync.SetSyncEnabled(true);
        }

        if (networkObject.IsServer())
        {
            enabled = true;
        }
    }

    private void ChunkUnloaded(Vector2Int chunkPos)
    {
        if (transformSync)
        {
            transformSync.SetSyncEnabled(false);
        }
        
        if (networkObject.IsServer())
        {
            enabled = false;
        }
    }

    
    private void Update()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;
        
        // time starts at 0, so with the default of 1 second the first toggle happens once
        // Time.time reaches 1, then about once a second after that.
        if (Time.time - time < timeTillDoorToggle)
            return;

        time = Time.time;

        if (singleDoor.IsOpen())
        {
            singleDoor.CloseDoor();
        }
        else
        {
            singleDoor.OpenDoor();
        }
        
    }
}
