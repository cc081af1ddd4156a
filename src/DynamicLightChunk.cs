/*
 * Holds the DynamicLights inside one square chunk of the world and switches them on or off
 * together. It registers with the DynamicLightManager while enabled. Show and Hide drop any light
 * that reports being destroyed as they go.
 */
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class DynamicLightChunk : MonoBehaviour
{
    /// <summary>
    /// Serialized, so the list is saved with the chunk.
    /// </summary>
    [SerializeField, HawkReadOnly]
    List<DynamicLight> lights = new List<DynamicLight>();

    /// <summary>
    /// Side length passed to WorldManager.WorldToChunkSpace, which DynamicLight also uses for its
    /// positions.
    /// </summary>
    public const int ChunkSize = 50;

    Vector2Int chunkPos;

    private void Awake()
    {
        chunkPos = GetChunkPos(true);
    }

    private void OnEnable()
    {
        UnitySingleton<DynamicLightManager>.Instance.AssignChunk(this);
    }

    private void OnDisable()
    {
        // InstanceExists is checked and GetRawInstance used, so disabling never goes through
        // Instance.
        if (UnitySingleton<DynamicLightManager>.InstanceExists)
        {
            UnitySingleton<DynamicLightManager>.GetRawInstance().UnassignChunk(this);
        }
    }

    public void Show()
    {
        if (lights != null)
        {
            // The loop runs backwards so that RemoveAt doesn't shift entries not yet visited.
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                if (!lights[i].IsDestroyed())
                {
                    lights[i].SetLightEnabled(true);
                }
                else
                {
                    lights.RemoveAt(i);
                }
            }
        }
    }

    public void Hide()
    {
        if (lights != null)
        {
            for (int i = lights.Count - 1; i >= 0; i--)
            {
                if (!lights[i].IsDestroyed())
                {
                    lights[i].SetLightEnabled(false);
                }
                else
                {
                    lights.RemoveAt(i);
                }
            }
        }
    }

    public void AddLight(DynamicLight dynamicLight)
    {
        lights.Add(dynamicLight);
    }

    public void RemoveLight(DynamicLight dynamicLight)
    {
        lights.Remove(dynamicLight);
    }

    public Vector2Int GetChunkPos(bool bRecalculate = false)
    {
        if (bRecalculate)
        {
            chunkPos = WorldManager.WorldToChunkSpace(transform.position, ChunkSize);
        }
        return chunkPos;
    }
}
