// Stand-in for the maker's HawkSceneManager and LoadUnloadSceneData (global namespace; the library is not here):
// loads and unloads scenes through the engine's SceneManager (by the scene's name) and raises the load events.
// Load mode: a scene data made with bNetworked false (a local scene such as the main menu) replaces the active scene;
// a networked one replaces it too when the active scene is local (or none), and is added to it when the active
// scene is itself networked (world chunks and extra scenes added to the world).
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadUnloadSceneData
{
    private readonly string path;
    private readonly bool bNetworked;

    /// <summary>The mode of the last load of this scene data.</summary>
    public LoadSceneMode loadMode = LoadSceneMode.Additive;

    /// <summary>Raised with this data when its load has finished.</summary>
    public Action<LoadUnloadSceneData> complete;

    public LoadUnloadSceneData(string scenePath, bool bNetworked = true)
    {
        path = scenePath ?? "";
        this.bNetworked = bNetworked;
    }

    public bool IsNetworked() => bNetworked;

    /// <summary>The path as given.</summary>
    public string GetPathRaw() => path;

    /// <summary>The path with forward slashes (there is no asset database here to resolve it further).</summary>
    public string GetPath() => path.Replace('\\', '/');

    /// <summary>The scene's name: the last part of the path, without ".unity".</summary>
    public string GetName()
    {
        string p = GetPath();
        string name = p.Substring(p.LastIndexOf('/') + 1);
        return name.EndsWith(".unity", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 6) : name;
    }

    public Scene GetLoadedScene() => SceneManager.GetSceneByName(GetName());

    public override bool Equals(object obj) => obj is LoadUnloadSceneData other && other.GetPath() == GetPath();

    public override int GetHashCode() => GetPath().GetHashCode();

    public override string ToString() => path;
}

public static class HawkSceneManager
{
    public static Action<LoadUnloadSceneData> onPreLoadActiveScene;
    public static Action<LoadUnloadSceneData> onSceneLoaded;
    public static Action<LoadUnloadSceneData, string> onSceneUnloaded;
    public static Action onFinishedAllSceneLoadingAsync;

    private static LoadUnloadSceneData activeSceneData;
    private static int loadsInProgress;

    /// <summary>The scene data of the active scene (the last one that replaced it), or null.</summary>
    public static LoadUnloadSceneData GetActiveSceneData() => activeSceneData;

    public static bool HasFinishedAllSceneAsyncLoading() => loadsInProgress == 0;

    public static void LoadSceneAsync(LoadUnloadSceneData sceneData)
    {
        bool bSingle = !sceneData.IsNetworked() || activeSceneData == null || !activeSceneData.IsNetworked();
        sceneData.loadMode = bSingle ? LoadSceneMode.Single : LoadSceneMode.Additive;
        HawkNetworkManager manager = HawkNetworkManager.InstanceExists ? HawkNetworkManager.DefaultInstance : null;
        if (bSingle)
        {
            onPreLoadActiveScene?.Invoke(sceneData);
            manager?.onActiveSceneChangingStarted?.Invoke();
        }
        loadsInProgress++;
        AsyncOperation operation = SceneManager.LoadSceneAsync(sceneData.GetName(), sceneData.loadMode);
        if (operation == null)
        {
            loadsInProgress--;
            Debug.LogError("HawkSceneManager: scene " + sceneData + " could not be loaded");
            return;
        }
        operation.completed += _ =>
        {
            loadsInProgress = Math.Max(0, loadsInProgress - 1);
            if (bSingle)
            {
                activeSceneData = sceneData;
            }
            if (HawkNetworkManager.InstanceExists)
            {
                HawkNetworkManager.DefaultInstance.CollectSceneBehaviours();
                HawkNetworkManager.DefaultInstance.ProcessPending();
            }
            onSceneLoaded?.Invoke(sceneData);
            sceneData.complete?.Invoke(sceneData);
            if (bSingle && HawkNetworkManager.InstanceExists)
            {
                HawkNetworkManager.DefaultInstance.onActiveSceneChangingFinished?.Invoke();
            }
            if (loadsInProgress == 0)
            {
                onFinishedAllSceneLoadingAsync?.Invoke();
            }
        };
    }

    public static void UnloadSceneAsync(LoadUnloadSceneData sceneData)
    {
        Scene scene = sceneData.GetLoadedScene();
        if (!scene.IsValid())
        {
            return;
        }
        string scenePath = scene.path;
        AsyncOperation operation = SceneManager.UnloadSceneAsync(scene);
        if (operation == null)
        {
            return;
        }
        operation.completed += _ => onSceneUnloaded?.Invoke(sceneData, scenePath);
    }

    static HawkSceneManager()
    {
        UnityEngine.StandIn.Engine.Resetting += ResetListeners;
    }

    /// <summary>The engine's reset (a new process for the next test) leaves no listeners behind.</summary>
    private static void ResetListeners()
    {
        onPreLoadActiveScene = null;
        onSceneLoaded = null;
        onSceneUnloaded = null;
        onFinishedAllSceneLoadingAsync = null;
    }

    internal static void ResetState()
    {
        activeSceneData = null;
        loadsInProgress = 0;
    }
}
