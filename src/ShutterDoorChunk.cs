/*
 * Opens or closes the ShutterDoor on this object when the world chunk containing it unloads, as
 * chosen by chunkState. Start works out the chunk from the object's position and registers a
 * callback with WorldManager; OnDestroy removes it with the same chunk key. The change goes
 * through ServerSetShutterOpen, so it only takes effect where that method's server and active
 * checks pass.
 */
using UnityEngine;
using HawkNetworking;

// explicit dependencies between scripts
[RequireComponent(typeof(ShutterDoor))]
public class ShutterDoorChunk : MonoBehaviour
{
    public enum ShutterDoorChunkState
    {
        /// <summary>
        /// Leaves the shutter as it is on unload.
        /// </summary>
        None,
        CloseOnUnload,
        OpenOnUnload,
    }

    [SerializeField]
    private ShutterDoorChunkState chunkState = ShutterDoorChunkState.None;
    
    /// <summary>
    /// Fixed at Start; later movement of the object does not change the chunk it listens to.
    /// </summary>
    private Vector2Int chunk;
    private ShutterDoor shutterDoor;

    private void Start()
    {
        chunk = WorldManager.WorldToChunkSpace(transform.position);
        if(WorldManager.Instance)
        {
            WorldManager.GetRawInstance().AddOnChunkUnloadedCallback(chunk, OnMyChunkUnloaded);
        }   
    }

    private void OnDestroy()
    {
        // destroyed before world manager?
        if (WorldManager.InstanceExists)
        {
            WorldManager.GetRawInstance().RemoveOnChunkUnloadedCallback(chunk, OnMyChunkUnloaded);
        }
    }

    private void OnMyChunkUnloaded(Vector2Int chunk)
    {
        // Ignores callbacks for other chunks.
        if(chunk == this.chunk)
        {
            // Looked up on the first unload, and looked up again if the cached reference was
            // destroyed.
            if(!shutterDoor)
            {
                shutterDoor = GetComponent<ShutterDoor>();
            }

            // may have been destroyed
            if (shutterDoor)
            {
                switch (chunkState)
                {
                    case ShutterDoorChunkState.CloseOnUnload:
                        {
                            if(shutterDoor.IsOpen())
                            {
                                shutterDoor.ServerSetShutterOpen(false);
                            }
                        }
                        break;
                    case ShutterDoorChunkState.OpenOnUnload:
                        {
                            if (shutterDoor.IsClosed())
                            {
                                shutterDoor.ServerSetShutterOpen(true);
                            }
                        }
                        break;
                }
            }
        }
    }
}
