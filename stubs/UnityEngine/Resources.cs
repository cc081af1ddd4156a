// Stand-in for UnityEngine.Resources (the engine is not here): what a test or the start registered with
// Engine.AddResource(path, asset); a path with nothing registered gives null, as a missing asset does.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Resources
    {
        public static Object Load(string path) => Engine.GetResource(path);
        public static Object Load(string path, Type systemTypeInstance) => Cast(Engine.GetResource(path), systemTypeInstance);
        public static T Load<T>(string path) where T : Object => Cast(Engine.GetResource(path), typeof(T)) as T;

        static Object Cast(Object asset, Type type)
        {
            if (asset == null || type.IsInstanceOfType(asset))
                return asset;
            // A prefab is also found by one of its components' types, as Unity finds it.
            return asset is GameObject go && typeof(Component).IsAssignableFrom(type) ? go.GetComponent(type) : null;
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object => LoadAsync(path, typeof(T));

        public static ResourceRequest LoadAsync(string path, Type type)
        {
            var request = new ResourceRequest();
            request.m_Complete = () => request.m_Asset = Load(path, type);
            Engine.AddOperation(request);
            return request;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            Engine.AddOperation(op);
            return op;
        }
    }
}
