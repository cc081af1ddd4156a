/*
 * Keeps world render chunks hidden except while a gameplay camera near them is drawing. Chunks are
 * registered by chunk coordinate through Assign. Every fourth frame, Update rebuilds each camera's
 * list of chunks in a square around that camera's chunk. Each camera's pre-cull enables its listed
 * chunks and its post-render disables them again, so with several cameras each sees only its own
 * neighborhood. A camera's list exists only between its assign and unassign events.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows render chunks near each gameplay camera while that camera renders.
/// </summary>
[UnitySingleton(UnitySingletonAttribute.Type.Duplicate)]
public class RenderChunkSystem : UnitySingleton<RenderChunkSystem>
{
    /// <summary>
    /// The radius in chunks around a camera's chunk that Update uses to build the lower and upper
    /// bounds.
    /// </summary>
    private int VisibleChunkDistance = 3;

    /// <summary>
    /// Dictionary for a render chunk based from chunk little chunk position.
    /// </summary>
    private Dictionary<Vector2Int, List<RenderChunk>> renderableChunks = new Dictionary<Vector2Int, List<RenderChunk>>();

    /// <summary>
    /// Dictionary based from camera id
    /// </summary>
    private Dictionary<int, List<RenderChunk>> visibleChunks = new Dictionary<int, List<RenderChunk>>();

    private void OnEnable()
    {
        if (GameplayCameraManager.Instance)
        {
            // Cameras that already exist get a list now, because the assigned callback only covers
            // cameras assigned later.
            GameplayCameraManager.Instance.IterateGameplayCameras(OnCameraAssigned);
            GameplayCameraManager.Instance.onCameraPreCull.AddCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraAssigned.AddCallback(OnCameraAssigned);
            GameplayCameraManager.Instance.onCameraUnassigned.AddCallback(OnCameraUnassigned);
            GameplayCameraManager.Instance.onCameraPostRender.AddCallback(OnCameraPostRender);
        }
    }

    private void OnDisable()
    {
        if(GameplayCameraManager.InstanceExists)
        {
            GameplayCameraManager.Instance.onCameraPreCull.RemoveCallback(OnCameraPreCull);
            GameplayCameraManager.Instance.onCameraAssigned.RemoveCallback(OnCameraAssigned);
            GameplayCameraManager.Instance.onCameraUnassigned.RemoveCallback(OnCameraUnassigned);
            GameplayCameraManager.Instance.onCameraPostRender.RemoveCallback(OnCameraPostRender);
        }

        // Lists are dropped on disable, and OnEnable rebuilds them for the current cameras.
        visibleChunks.Clear();
    }

    private void Update()
    {
        // Because lists are rebuilt only every fourth frame, a moving camera may use a list up to
        // three frames old.
        if(Time.frameCount % 4 == 0 && GameplayCameraManager.Instance)
        {
            foreach (GameplayCamera element in GameplayCameraManager.Instance.GetCameras())
            {
                if(element)
                {
                    int instanceId = element.GetInstanceID();

                    List<RenderChunk> cameraChunks;
                    // Cameras with no list, such as ones never assigned, are skipped.
                    if (visibleChunks.TryGetValue(instanceId, out cameraChunks))
                    {
                        cameraChunks.Clear();
                        Vector2Int cameraChunkPosition = WorldManager.WorldToChunkSpace(element.transform.position);

                        Vector2Int lowerBound = cameraChunkPosition - Vector2Int.one * VisibleChunkDistance;
                        Vector2Int upperBound = cameraChunkPosition + Vector2Int.one * VisibleChunkDistance;

                        // Upper bounds are exclusive: for camera chunk (10,10) and distance 3, x
                        // and y each run from 7 to 12, a 6 by 6 block of 36 cells.
                        for (int x = lowerBound.x; x < upperBound.x; x++)
                        {
                            for (int y = lowerBound.y; y < upperBound.y; y++)
                            {
                                Vector2Int chunkPosition = new Vector2Int(x, y);

                                List<RenderChunk> chunks;
                                if (renderableChunks.TryGetValue(chunkPosition, out chunks))
                                {
                                    cameraChunks.AddRange(chunks);
                                }
                            }
                        }  
                    }
                }
            }
        }
    }

    private void OnCameraAssigned(GameplayCamera gameplayCamera)
    {
        int instanceId = gameplayCamera.GetInstanceID();
        // Dictionary.Add throws if the same camera is assigned again without an unassign in
        // between.
        visibleChunks.Add(instanceId, new List<RenderChunk>());
    }

    private void OnCameraUnassigned(GameplayCamera gameplayCamera)
    {
        int instanceId = gameplayCamera.GetInstanceID();
        visibleChunks.Remove(instanceId);

    }

    private void OnCameraPreCull(GameplayCamera gameplayCamera)
    {
        int instanceId = gameplayCamera.GetInstanceID();

        List<RenderChunk> chunks;
        if (visibleChunks.TryGetValue(instanceId, out chunks))
        {
            for(int chunksCount = chunks.Count, i = 0; i < chunksCount; i++)
            {
                // Entries are checked for null and destroyed because the list is only refreshed
                // every fourth frame.
                if(chunks[i] != null && !chunks[i].IsDestroyed())
                {
                    chunks[i].SetVisible(true);
                }
            }
        }
    }

    private void OnCameraPostRender(GameplayCamera gameplayCamera)
    {
        int instanceId = gameplayCamera.GetInstanceID();

        List<RenderChunk> chunks;
        if (visibleChunks.TryGetValue(instanceId, out chunks))
        {
            for (int chunksCount = chunks.Count, i = 0; i < chunksCount; i++)
            {
                if (chunks[i] != null && !chunks[i].IsDestroyed())
                {
                    // Hiding after each camera's render keeps a chunk out of the next camera's
                    // view unless that camera also lists it.
                    chunks[i].SetVisible(false);
                }
            }
        }
    }

    public void Assign(RenderChunk renderChunk, Vector2Int chunkPosition)
    {
        List<RenderChunk> chunks;
        if (renderableChunks.TryGetValue(chunkPosition, out chunks))
        {
            chunks.Add(renderChunk);
        }
        else
        {
            chunks = new List<RenderChunk>() { renderChunk };
            renderableChunks.Add(chunkPosition, chunks);
        }

        // The forced hide keeps a newly registered chunk off until a camera's pre-cull shows it,
        // whatever its previous flag was.
        renderChunk.SetVisible(false, true);
    }

    public void Unassign(RenderChunk renderChunk, Vector2Int chunkPosition)
    {
        List<RenderChunk> chunks;
        if (renderableChunks.TryGetValue(chunkPosition, out chunks))
        {
            // Empty coordinate entries are removed so the dictionary holds only cells that have
            // chunks; removing a chunk that is not in the list changes nothing.
            if (chunks.Remove(renderChunk))
            {
                if (chunks.Count == 0)
                {
                    renderableChunks.Remove(chunkPosition);
                }
            }
        }
    }
}
