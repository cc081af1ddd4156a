// Stand-in for UnityEngine.AddressableAssets (Addressables package): Addressables and AssetReference. A key (an address,
// or an AssetReference's GUID) is loaded at once from what the engine stand-in registered for it
// (UnityEngine.StandIn.Engine.AddResource, read through Resources.Load); any other key gives a Failed handle.
// Instances made by InstantiateAsync are remembered, so ReleaseInstance destroys them (and only them).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static partial class Addressables
    {
        private static readonly ConditionalWeakTable<GameObject, object> s_Instances = new ConditionalWeakTable<GameObject, object>();

        private static AsyncOperationHandle<TObject> Load<TObject>(object key)
        {
            if (key is AssetReference reference)
            {
                key = reference.RuntimeKey;
            }
            Object asset = key is string path ? Resources.Load(path) : null;
            if (asset is TObject result)
            {
                return AsyncOperationHandle<TObject>.Succeeded(result);
            }
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(TObject)))
            {
                Component component = go.GetComponent(typeof(TObject));
                if (component != null)
                {
                    return AsyncOperationHandle<TObject>.Succeeded((TObject)(object)component);
                }
            }
            // The package reports this as an InvalidKeyException. Here it is a plain Exception
            // whose message only begins with that name.
            Exception exception = new Exception($"InvalidKeyException: No Location found for Key={key} of Type={typeof(TObject)}");
            Debug.LogError(exception.Message);
            return AsyncOperationHandle<TObject>.Failed(exception);
        }

        private static AsyncOperationHandle<GameObject> Instantiate(object key, Func<GameObject, GameObject> instantiate)
        {
            AsyncOperationHandle<GameObject> load = Load<GameObject>(key);
            if (load.Status != AsyncOperationStatus.Succeeded)
            {
                return load;
            }
            GameObject instance = instantiate(load.Result);
            s_Instances.AddOrUpdate(instance, null);
            return AsyncOperationHandle<GameObject>.Succeeded(instance);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) => Load<TObject>(key);

        /// <summary>
        /// trackHandle is accepted but ignored here.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
        {
            return Instantiate(key, prefab => Object.Instantiate(prefab, parent, instantiateInWorldSpace));
        }

        /// <summary>
        /// trackHandle is accepted but ignored here, as in the other overload.
        /// </summary>
        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
        {
            return Instantiate(key, prefab => Object.Instantiate(prefab, position, rotation, parent));
        }

        /// <summary>
        /// Here this only marks the shared state as released, which makes every copy of the handle
        /// invalid. The package also drops its reference count on the loaded asset, which can
        /// unload the asset.
        /// </summary>
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.IsValid())
            {
                handle.m_State.Released = true;
            }
        }

        // Destroys an instance that InstantiateAsync made and returns true; anything else is left alone (false).
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !s_Instances.Remove(instance))
            {
                return false;
            }
            Object.Destroy(instance);
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle<GameObject> handle)
        {
            if (!handle.IsValid())
            {
                return false;
            }
            GameObject instance = handle.Status == AsyncOperationStatus.Succeeded ? handle.Result : null;
            Release(handle);
            return ReleaseInstance(instance);
        }
    }

    [Serializable]
    public partial class AssetReference
    {
        protected internal string m_AssetGUID = string.Empty;
        [NonSerialized]
        private OperationState m_Operation;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? string.Empty;
        }

        public virtual string AssetGUID => m_AssetGUID;
        public virtual object RuntimeKey => m_AssetGUID;

        // The key is an asset GUID (32 hex digits, as the editor writes it).
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);

        // The load the reference holds, for the missing AddressablesManager's LoadAssetAsync_Fix/ReleaseAssetAsync_Fix.
        public virtual Object Asset => IsValid() ? m_Operation.Result as Object : null;

        public bool IsValid() => m_Operation != null && !m_Operation.Released;

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (IsValid())
            {
                Debug.LogError("Attempting to load AssetReference that has already been loaded. Handle is exposed through getter OperationHandle");
                return default;
            }
            AsyncOperationHandle<TObject> handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = handle.m_State;
            return handle;
        }

        public virtual void ReleaseAsset()
        {
            if (!IsValid())
            {
                Debug.LogWarning("Cannot release a null or unloaded asset.");
                return;
            }
            m_Operation.Released = true;
            m_Operation = null;
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false)
        {
            return Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation, Transform parent = null)
        {
            return Addressables.InstantiateAsync(RuntimeKey, position, rotation, parent);
        }
    }
}
