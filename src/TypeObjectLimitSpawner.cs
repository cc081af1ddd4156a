/*
 * Caps how many networked objects of type T one spawner has alive at once. ServerSpawn runs only
 * on the server: it first trims the group through LimitUpdate, then spawns a prefab and tags the
 * result with the spawner's GUID, so later lookups by that GUID group it with the others.
 * LimitUpdate and IsSpawnable both rebuild objectsCache from that lookup, so the list only
 * reflects the last of those calls.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(GUIDComponent))]
public class TypeObjectLimitSpawner<T> : MonoBehaviour where T : HawkNetworkBehaviour, IDestoryGameObject
{
    private GUIDComponent guidComponent;

    /// <summary>当物体销毁需要判断触发</summary>
    public HawkFuncBool<T> onShouldDestory = new();

    [SerializeField] private int limit = 5;

    // 缓存
    private List<T> objectsCache = new List<T>();

    public void ServerSpawn(GameObject prefab, Action<T> onSpawned,
        Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null,
        bool bUseChunkSystem = true, bool bSendTransform = false, bool bCheckChunk = false, bool bMarkAsReplaced = true)
    {
        // On a client no spawn happens, but the callback still runs, with null.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            onSpawned?.Invoke(null);
            return;
        }
        
        // This must run before GetGUID below, because LimitUpdate fills guidComponent when it is
        // still unset. With limit 5 and five destroyable objects, it destroys one, so the new
        // spawn brings the count back to 5.
        LimitUpdate();
        var uniqueID = guidComponent.GetGUID();
        NetworkPrefab.SpawnNetworkPrefab(prefab, x =>
        {
            if (x)
            {
                x.gameObject.AddComponent<GUIDComponent>().SetGUID(uniqueID);
                // If the spawned object is not a T, the callback gets null.
                onSpawned?.Invoke(x as T);
            }
            else
            {
                onSpawned?.Invoke(null);
            }
        }, position, rotation, owner, bUseChunkSystem, bSendTransform, bCheckChunk, bMarkAsReplaced);
    }

    public void SetLimit(int limit)
    {
        this.limit = limit;
        // Lowering the limit destroys objects at once, down to the limit itself (no room is made
        // for a spawn); objects that may not be destroyed still count toward it.
        LimitUpdate(false);
    }

    private void LimitUpdate(bool bMakeRoom = true)
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }
        var uniqueID = guidComponent.GetGUID();
        var guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(uniqueID);

        objectsCache.Clear();
        int keptCount = 0;
        for (int i = 0; i < guidComponents.Count; i++)
        {
            var component = guidComponents[i].GetComponent<T>();
            // Only objects that pass both ShouldDestory and every onShouldDestory check may be
            // destroyed; the others still exist and are not removed here, and only SetLimit
            // counts them.
            if (component is not null && component.networkObject is not null && ShouldDestory(component) && onShouldDestory.Invoke(component))
            {
                objectsCache.Add(component);
            }
            else if (!bMakeRoom && component is not null && component.networkObject is not null)
            {
                keptCount++;
            }
        }
        
        // Destroys from the front of the list, in the order the manager returned them. It stops
        // once no destroyable object remains, even if the count is still over the limit.
        while (objectsCache.Count + keptCount + (bMakeRoom ? 1 : 0) > limit && objectsCache.Count > 0)
        {
            objectsCache[0].DestroyGameObject();
            objectsCache.RemoveAt(0);
        }
    }

    public bool IsSpawnable()
    {
        if (!guidComponent)
        {
            guidComponent = GetComponent<GUIDComponent>();
        }
        var uniqueID = guidComponent.GetGUID();
        var guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(uniqueID);
        objectsCache.Clear();
        for (int i = 0; i < guidComponents.Count; i++)
        {
            var component = guidComponents[i].GetComponent<T>();
            // Counts every live T that has a network object, whether or not ShouldDestory or
            // onShouldDestory would let it be destroyed.
            if (component is not null && component.networkObject is not null)
            {
                objectsCache.Add(component);
            }
        }
        
        // With limit 5 and five such objects, this returns false.
        return objectsCache.Count < limit;
    }

    /// <summary>
    /// 重写此方法来定义只有哪些物体可以判断触发销毁
    /// </summary>
    protected virtual bool ShouldDestory(T instance)
    {
        // By default, every object may be destroyed.
        return true;
    }
}
