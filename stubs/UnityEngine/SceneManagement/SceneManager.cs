// Stand-in for UnityEngine.SceneManagement (the engine is not here): there are no scene files, so a scene loaded by
// name is a scene of that name holding what Engine.AddScene registered for it (else empty), loaded
// at the start of the next frame with Unity's events; a single load destroys the objects of the other scenes except
// those under DontDestroyOnLoad. Before any load there is one empty untitled scene.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene : IEquatable<Scene>
    {
        internal readonly int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        SceneManager.SceneData Data => SceneManager.Get(m_Handle);
        public string name => Data?.Name;
        public string path => Data?.Path;
        public bool isLoaded => Data != null && Data.IsLoaded;
        public bool IsValid() => Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in Engine.GameObjects())
            {
                if (go.m_Transform.m_Parent == null && go.m_Scene == m_Handle)
                    rootGameObjects.Add(go);
            }
        }

        public bool Equals(Scene other) => m_Handle == other.m_Handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public partial class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name, Path;
            public bool IsLoaded;
        }

        internal const int DontDestroyOnLoadHandle = -1;
        static readonly Dictionary<int, SceneData> s_All = new Dictionary<int, SceneData>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static int s_NextHandle;
        static int s_Active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        static SceneManager() => ResetScenes();

        internal static int ActiveHandle => s_Active;
        internal static SceneData Get(int handle) => s_All.TryGetValue(handle, out SceneData d) ? d : null;

        internal static void ResetScenes()
        {
            s_All.Clear();
            s_Loaded.Clear();
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
            s_All[DontDestroyOnLoadHandle] = new SceneData { Handle = DontDestroyOnLoadHandle, Name = "DontDestroyOnLoad", Path = "", IsLoaded = true };
            s_Active = Add("", true).Handle;
        }

        static SceneData Add(string name, bool loaded)
        {
            // The path is built from the name under Assets/Scenes, not read from a scene file,
            // while Unity gives the path of the scene asset. An empty name, such as the untitled
            // start scene's, gets an empty path.
            var d = new SceneData
            {
                Handle = ++s_NextHandle,
                Name = name,
                Path = name.Length == 0 ? "" : "Assets/Scenes/" + name + ".unity",
                IsLoaded = loaded,
            };
            s_All[d.Handle] = d;
            s_Loaded.Add(d);
            return d;
        }

        public static Scene GetActiveScene() => new Scene(s_Active);
        public static Scene GetSceneByName(string name) => new Scene(s_Loaded.Find(d => d.Name == name || d.Path == name)?.Handle ?? 0);

        public static void LoadScene(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Load(sceneName, mode);

        static AsyncOperation Load(string name, LoadSceneMode mode)
        {
            // Any name loads a scene here: it holds what Engine.AddScene registered for that name,
            // or nothing. Unity logs an error and loads nothing for a scene that is not in the
            // build.
            SceneData d = Add(name, false);
            var op = new AsyncOperation();
            op.m_Complete = () => FinishLoad(d, mode);
            Engine.AddOperation(op);
            return op;
        }

        static void FinishLoad(SceneData d, LoadSceneMode mode)
        {
            if (!s_Loaded.Contains(d))
                return;
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData other in s_Loaded.ToArray())
                {
                    if (other != d && other.IsLoaded)
                        Unload(other);
                }
            }
            d.IsLoaded = true;
            var scene = new Scene(d.Handle);
            Action build = Engine.GetSceneContent(d.Name);
            if (build != null)
            {
                int active = s_Active;
                s_Active = d.Handle;
                try
                {
                    Engine.BuildScene(build);
                }
                finally
                {
                    s_Active = active;
                }
            }
            if (mode == LoadSceneMode.Single || Get(s_Active) == null)
            {
                var previous = new Scene(s_Active);
                s_Active = d.Handle;
                Time.LevelLoaded();
                activeSceneChanged?.Invoke(previous, scene);
            }
            sceneLoaded?.Invoke(scene, mode);
        }

        static void Unload(SceneData d)
        {
            foreach (GameObject go in new Scene(d.Handle).GetRootGameObjects())
                Engine.DestroyNow(go);
            d.IsLoaded = false;
            s_Loaded.Remove(d);
            s_All.Remove(d.Handle);
            if (s_Active == d.Handle)
                s_Active = s_Loaded.Find(x => x.IsLoaded)?.Handle ?? 0;
            sceneUnloaded?.Invoke(new Scene(d.Handle));
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = Get(scene.m_Handle);
            if (d == null || !s_Loaded.Contains(d) || s_Loaded.Count <= 1)
            {
                Debug.LogError("Unloading the last loaded scene or an invalid scene is not supported.");
                return null;
            }
            var op = new AsyncOperation();
            op.m_Complete = () =>
            {
                if (s_Loaded.Contains(d))
                    Unload(d);
            };
            Engine.AddOperation(op);
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid() || !scene.isLoaded)
                throw new ArgumentException("MoveGameObjectToScene: the object and a loaded scene are needed.");
            if (go.m_Transform.m_Parent != null)
            {
                Debug.LogError("Gameobject is not a root in a scene");
                return;
            }
            go.m_Scene = scene.m_Handle;
        }
    }
}
