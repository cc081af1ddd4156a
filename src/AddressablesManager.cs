using System;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Object = UnityEngine.Object;

/// <summary>
/// Shares the load of one AssetReference among its users. An AssetReference holds only one load
/// and refuses a second, so each user loads through here and releases once when done; the
/// reference is released when its last user has. A failed load hands its users null, and they
/// release it all the same.
/// </summary>
public static class AddressablesManager
{
    private class ReferenceLoad
    {
        public int users;
        public bool bDone;
        public Action<Object> onLoaded;
    }

    private static Dictionary<AssetReference, ReferenceLoad> loads = new Dictionary<AssetReference, ReferenceLoad>();

    public static void LoadAssetAsync_Fix(AssetReference assetReference, Action<Object> onLoaded)
    {
        if (loads.TryGetValue(assetReference, out ReferenceLoad load))
        {
            load.users++;
            if (load.bDone)
                onLoaded?.Invoke(assetReference.Asset);
            else
                load.onLoaded += onLoaded;
            return;
        }

        load = new ReferenceLoad { users = 1, onLoaded = onLoaded };
        loads.Add(assetReference, load);
        assetReference.LoadAssetAsync<Object>().Completed += (handle) =>
        {
            load.bDone = true;
            Action<Object> callbacks = load.onLoaded;
            load.onLoaded = null;
            callbacks?.Invoke(handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null);
        };
    }

    public static void ReleaseAssetAsync_Fix(AssetReference assetReference)
    {
        if (!loads.TryGetValue(assetReference, out ReferenceLoad load))
            return;

        load.users--;
        if (load.users <= 0)
        {
            loads.Remove(assetReference);
            if (assetReference.IsValid())
                assetReference.ReleaseAsset();
        }
    }
}
