/*
 * Keeps dynamic light chunks grouped by chunk coordinate and shows the ones near each gameplay
 * camera as it renders. Chunks join and leave through AssignChunk and UnassignChunk. On a camera's
 * pre-cull, GetChunks fills currentChunks from a square around the camera and each chunk is shown.
 * On post-render the same list is hidden, so Hide relies on the list still holding what pre-cull
 * showed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, true, "", false, true)]
public class DynamicLightManager : UnitySingleton<DynamicLightManager>
{
    const float ViewDistance = 4f;
    /// <summary>
    /// A coordinate can hold several chunks. UnassignChunk removes entries but leaves an emptied
    /// list in place.
    /// </summary>
    Dictionary<Vector2Int, List<DynamicLightChunk>> lightChunks = new Dictionary<Vector2Int, List<DynamicLightChunk>>();
    List<DynamicLightChunk> currentChunks = new List<DynamicLightChunk>();
    /// <summary>
    /// Half-width of the searched square in world units, so the area is 400 by 400 around the
    /// camera.
    /// </summary>
    static Vector2Int ChunkWorldOffset = Vector2Int.one * 200;

    void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
        }
    }
    void OnDisable()
    {
        if(GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
        }
    }

    public void AssignChunk(DynamicLightChunk dynamicLightChunk)
    {
        try
        {
            Vector2Int chunkPos = dynamicLightChunk.GetChunkPos();
            if (lightChunks.TryGetValue(chunkPos, out List<DynamicLightChunk> chunks))
            {
                chunks.Add(dynamicLightChunk);
            }
            else
            {
                lightChunks.Add(dynamicLightChunk.GetChunkPos(), new List<DynamicLightChunk> { dynamicLightChunk });
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(ex.ToString());
        }
    }
    public void UnassignChunk(DynamicLightChunk dynamicLightChunk)
    {
        // The lookup uses the chunk's current position, so a chunk whose GetChunkPos has changed
        // since AssignChunk stays listed under its old key.
        if (lightChunks.TryGetValue(dynamicLightChunk.GetChunkPos(), out List<DynamicLightChunk> chunks))
        {
            chunks.Remove(dynamicLightChunk);
        }
    }
    void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        GetChunks(gameplayCamera.transform.position);
        SetCurrentDynamicLightChunksEnabled(true);
    }
    void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        SetCurrentDynamicLightChunksEnabled(false);
    }
    void SetCurrentDynamicLightChunksEnabled(bool bEnabled)
    {
        if (bEnabled)
        {
            for (int i = 0; i < currentChunks.Count; i++)
            {
                currentChunks[i].Show();
            }
        }
        else
        {
            for (int i = 0; i < currentChunks.Count; i++)
            {
                currentChunks[i].Hide();
            }
        }
    }
    void GetChunks(Vector3 position)
    {
        // Height is dropped, and world z becomes the y of the 2D bounds. A camera at (0, y, 0)
        // searches from (-200, -200) to (200, 200) before conversion to chunk coordinates.
        Vector2 playerPos = new Vector2(position.x, position.z);
        Vector2 minPos = playerPos - (Vector2)ChunkWorldOffset;
        Vector2 maxPos = playerPos + (Vector2)ChunkWorldOffset;

        Vector2Int minChunkPos = WorldManager.WorldToChunkSpace(minPos, DynamicLightChunk.ChunkSize);
        Vector2Int maxChunkPos = WorldManager.WorldToChunkSpace(maxPos, DynamicLightChunk.ChunkSize);

        currentChunks.Clear();
        // Upper bounds are exclusive, so chunks at maxChunkPos on either axis are left out.
        for (int x = minChunkPos.x; x < maxChunkPos.x; x++)
        {
            for (int z = minChunkPos.y; z < maxChunkPos.y; z++)
            {
                Vector2Int pos = new Vector2Int(x, z);
                if (lightChunks.TryGetValue(pos, out List<DynamicLightChunk> chunks))
                {
                    currentChunks.AddRange(chunks);
                }
            }
        }
    }
    /// <summary>
    /// An emptied list counts as missing. A new chunk is parented here at the coordinate's world
    /// position, but this method does not add it to the map.
    /// </summary>
    public DynamicLightChunk GetOrCreateChunk(Vector2Int chunkPos)
    {
        if (lightChunks.TryGetValue(chunkPos, out List<DynamicLightChunk> chunks) && chunks.Count > 0)
        {
            return chunks[0];
        }
        return new GameObject($"[Runtime Generated] Dynamic Light Chunk: {chunkPos.ToString()}")
        {
            transform =
            {
                parent = transform,
                position = WorldManager.ChunkSpaceToWorld(chunkPos, DynamicLightChunk.ChunkSize)
            }
        }.AddComponent<DynamicLightChunk>();
    }
    void OnDrawGizmos()
    {
        // Cubes are 50 units wide, offset by 25 on x and z from each chunk's transform.
        Vector3 WorldOffset = new Vector3(25f, 0f, 25f);
        Gizmos.color = new Color(0f, 0.5f, 0f, 0.5f);
        for (int i = 0; i < currentChunks.Count; i++)
        {
            Gizmos.DrawCube(currentChunks[i].transform.position + WorldOffset, Vector3.one * 50f);
        }
    }
}
