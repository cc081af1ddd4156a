/*
 * Turns this object's non-trigger colliders off while the world chunk it sits in is unloaded, and
 * back on when that chunk loads. The chunk comes from the object's chunk-change event, and world
 * load and unload events are matched against it.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Disables non-trigger colliders while the object's chunk is unloaded and enables them when it is loaded
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(WorldDynamicObject))]
public class DisableCollidersOnChunkLeave : MonoBehaviour
{
    private Vector2Int chunkPosition;
    /// <summary>
    /// Filled once in Awake, so colliders added to the hierarchy later are not affected.
    /// </summary>
    private List<Collider> colliderCache = new List<Collider>();

    private void Awake()
    {
        GetComponentsInChildren<Collider>(colliderCache);
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            chunkPosition = worldDynamicObject.GetCurrentChunkPosition();
            worldDynamicObject.onChangedChunkPosition += OnChangedChunkPosition;
            // Calling the handler with the current position sets the starting collider state from
            // whether that chunk is loaded now.
            OnChangedChunkPosition(worldDynamicObject, chunkPosition, chunkPosition);
        }
    }

    private void OnEnable()
    {
        // Subscriptions follow the enabled state. With no world manager, nothing is subscribed.
        if (WorldManager.Instance)
        {
            WorldManager.Instance.onSceneChunkLoaded += OnSceneChunkLoaded;
            WorldManager.Instance.onSceneChunkUnloaded += OnSceneChunkUnloaded;
        }
    }

    private void OnDisable()
    {
        if (WorldManager.InstanceExists)
        {
            WorldManager.Instance.onSceneChunkLoaded -= OnSceneChunkLoaded;
            WorldManager.Instance.onSceneChunkUnloaded -= OnSceneChunkUnloaded;
        }
    }

    private void OnSceneChunkLoaded(Vector2Int chunkPosition)
    {
        if (this.chunkPosition == chunkPosition)
        {
            for (int i = 0; i < colliderCache.Count; i++)
            {
                // Triggers are left alone, so only solid collision depends on chunk loading.
                // Destroyed entries are skipped.
                if (colliderCache[i] && !colliderCache[i].isTrigger)
                {
                    colliderCache[i].enabled = true;
                }
            }
        }
    }

    private void OnSceneChunkUnloaded(Vector2Int chunkPosition)
    {
        if (this.chunkPosition == chunkPosition)
        {
            for (int i = 0; i < colliderCache.Count; i++)
            {
                if (colliderCache[i] && !colliderCache[i].isTrigger)
                {
                    colliderCache[i].enabled = false;
                }
            }
        }
    }

    private void OnChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition)
    {
        // The position is stored first because the load and unload handlers act only when their
        // argument equals it. Moving into unloaded chunk (1,0), for example, disables the
        // colliders, and a later load of (1,0) enables them again.
        chunkPosition = newChunkPosition;
        if (WorldManager.Instance)
        {
            if (WorldManager.Instance.IsChunkLoaded(newChunkPosition))
            {
                OnSceneChunkLoaded(newChunkPosition);
            }
            else
            {
                OnSceneChunkUnloaded(newChunkPosition);
            }
        }
    }
}
