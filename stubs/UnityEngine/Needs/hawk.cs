// Engine members this stand-in needs until the engine stand-in has them; merged away later.
// (Needed by stubs/HawkNetworking: Time.unscaledTime, WaitForSeconds, SerializeField, AsyncOperation.completed,
// SceneManager load/unload/find, Scene, LoadSceneMode, Rigidbody's state, AssetReference.AssetGUID.)
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float unscaledTime { get; set; }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds) => this.seconds = seconds;

        internal readonly float seconds;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute
    {
    }

    public partial class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> onCompleted;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone)
                {
                    value?.Invoke(this);
                }
                else
                {
                    onCompleted += value;
                }
            }
            remove => onCompleted -= value;
        }

        internal void Finish()
        {
            isDone = true;
            onCompleted?.Invoke(this);
            onCompleted = null;
        }
    }

    public partial class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public partial struct Scene
    {
        internal int handle;
        internal string sceneName;

        public string name => sceneName;
        public string path => sceneName;
        public bool IsValid()
        {
            int h = handle;
            return h != 0 && SceneManager.loaded.Exists(s => s.handle == h);
        }
    }

    public static partial class SceneManager
    {
        internal static readonly List<Scene> loaded = new List<Scene>();
        private static int nextHandle = 1;

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                loaded.Clear();
            }
            loaded.Add(new Scene { handle = nextHandle++, sceneName = sceneName });
            AsyncOperation operation = new AsyncOperation();
            operation.Finish();
            return operation;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            loaded.RemoveAll(s => s.handle == scene.handle);
            AsyncOperation operation = new AsyncOperation();
            operation.Finish();
            return operation;
        }

        public static Scene GetSceneByName(string name) => loaded.Find(s => s.sceneName == name);
    }
}

namespace UnityEngine.AddressableAssets
{
    public partial class AssetReference
    {
        public AssetReference(string guid) => AssetGUID = guid;

        public virtual string AssetGUID { get; }
    }
}
