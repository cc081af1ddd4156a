/*
 * Spawns networked prefabs through a chain of overloads. An address string, or a behaviour to
 * duplicate, is resolved to an AssetReference. That reference is loaded asynchronously into a
 * GameObject, and the network manager instantiates it. Each loading stage appends a release action
 * to onComplete, so the loaded asset is freed once the callback has run. After instantiation,
 * child world-dynamic objects get their chunk settings, rigidbodies are woken and transform syncs
 * are marked dirty. The failure branches shown here still invoke onComplete, passing null.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using HawkNetworking;
using System;

[DisallowMultipleComponent]
public class NetworkPrefab : MonoBehaviour
{
    /// <summary>
    /// Scratch lists shared by every spawn and reused to gather child components. Each is cleared
    /// before use, and its contents are read only inside one instantiation callback.
    /// </summary>
    static System.Collections.Generic.List<WorldDynamicObject> worldDynamicCache = new System.Collections.Generic.List<WorldDynamicObject>();
    static System.Collections.Generic.List<Rigidbody> rigidbodyCache = new System.Collections.Generic.List<Rigidbody>();
    static System.Collections.Generic.List<HawkTransformSync> transformSyncCache = new System.Collections.Generic.List<HawkTransformSync>();

    /// <summary>
    /// Looks up the asset reference registered for the behaviour's asset id and spawns a fresh copy
    /// of that prefab. An unregistered id reports null at once.
    /// </summary>
    public static void DuplicateNetworkPrefab(HawkNetworkBehaviour networkBehaviour, Action<HawkNetworkBehaviour> onComplete = null,
        Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null,
        bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        AssetReference assetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(networkBehaviour.GetAssetId());
        if (assetReference != null)
        {
            AddressablesManager.LoadAssetAsync_Fix(assetReference, 
                (asset) =>
                {
                    GameObject prefab = asset as GameObject;
                    // Appending places the release after the caller's handler in the invocation
                    // list. The asset therefore stays loaded while the caller handles the new
                    // instance and is released afterwards.
                    onComplete += user_handle => 
                        {
                            AddressablesManager.ReleaseAssetAsync_Fix(assetReference);
                        };

                    SpawnNetworkPrefab(prefab, onComplete,
                        position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
                });
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    /// <summary>
    /// Loads the address once only to read its asset id, then spawns through the registered
    /// AssetReference, which loads the asset a second time.
    /// </summary>
    public static void SpawnNetworkPrefab(string address, Action<HawkNetworkBehaviour> onComplete = null,
        Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null,
        bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        if (!string.IsNullOrEmpty(address))
        {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>(address);
            handle.Completed += x =>
            {
                if (x.Status == AsyncOperationStatus.Succeeded)
                {
                    // This release is added only on success. Because the unregistered branch falls
                    // through to the null invoke below, the handle is still released there.
                    onComplete += instance =>
                        {
                            Addressables.Release(handle);
                        };

                    Guid assetId = x.Result.GetComponent<HawkNetworkBehaviour>().GetAssetId();
                    AssetReference assetReference = HawkNetworkManager.DefaultInstance.GetNetworkAssetReference(assetId);
                    if (assetReference != null)
                    {                        
                        SpawnNetworkPrefab(assetReference, onComplete, position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
                        return;
                    }
                    else
                    {
                        Debug.LogError($"{address} isn't registered with the network manager");
                    }
                }
                // Reached when the load fails or the asset is unregistered. The return above keeps
                // a successful spawn from also reporting null.
                onComplete?.Invoke(null);
            };
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    public static void SpawnNetworkPrefab(AssetReference assetReference, Action<HawkNetworkBehaviour> onComplete = null,
        Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null,
        bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        if (assetReference != null)
        {
            AddressablesManager.LoadAssetAsync_Fix(assetReference, 
                (asset) =>
                {
                    GameObject prefab = asset as GameObject;
                    onComplete += user_handle => 
                        {
                            AddressablesManager.ReleaseAssetAsync_Fix(assetReference);
                        };

                    SpawnNetworkPrefab(prefab, onComplete,
                        position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
                });
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }

    public static void SpawnNetworkPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null,
        Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null,
        bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        // A prefab with no ISpawnable fails the pattern and goes ahead. Only one whose ISpawnable
        // reports it is not spawnable is refused with null.
        if (prefab.GetComponent<ISpawnable>() is ISpawnable Spawnable && !Spawnable.IsSpawnable())
        {
            onComplete?.Invoke(null);
            return;
        }

        if (bCheckChunk)
        {
            // Without a given position, the chunk at the world origin is checked.
            Vector3 position_value = position.HasValue ? position.Value : Vector3.zero;
            Vector2Int chunkPosition = WorldManager.WorldToChunkSpace(position_value);
            // Nothing is loaded when the world manager is missing or destroyed, or when the chunk
            // is already loaded.
            if (WorldManager.Instance && !WorldManager.Instance.IsChunkLoaded(chunkPosition))
            {
                WorldManager.Instance.LoadChunk(chunkPosition);
            }
        }

        HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
        if (manager)
        {
            manager.InstantiateNetworkPrefab(prefab,
            (networkBehaviour) =>
            {
                if (networkBehaviour)
                {
                    // Cleared first because the list is shared between calls.
                    worldDynamicCache.Clear();
                    // Passing true also collects components on inactive children.
                    networkBehaviour.GetComponentsInChildren(true, worldDynamicCache);
                    foreach (var dynamic in worldDynamicCache)
                    {
                        if (dynamic)
                        {
                            // The single flag sets both chunk-related options on each object.
                            dynamic.SetMoveSceneOnChunkChanged(bUseChunkSystem);
                            dynamic.SetAllowedSceneChanged(bUseChunkSystem);
                            if (bMarkAsReplaced)
                            {
                                dynamic.MarkReplacement();
                            }
                        }
                    }

                    rigidbodyCache.Clear();
                    networkBehaviour.GetComponentsInChildren(true, rigidbodyCache);
                    foreach (var rigidbody in rigidbodyCache)
                    {
                        if (rigidbody)
                        {
                            rigidbody.WakeUp();
                        }
                    }

                    transformSyncCache.Clear();
                    networkBehaviour.GetComponentsInChildren(true, transformSyncCache);
                    foreach (var transformSync in transformSyncCache)
                    {
                        if (transformSync)
                        {
                            transformSync.MarkDirty();
                        }
                    }
                }

                // Invoked even for a null instance, so the release actions appended upstream still
                // run.
                onComplete?.Invoke(networkBehaviour);
            },
            position, rotation, owner, bSendTransform);
        }
        else
        {
            onComplete?.Invoke(null);
        }
    }
}
