using System;

/// <summary>
/// Tells UnitySingleton&lt;T&gt; where its instance comes from and whether it outlives a scene load.
/// The types are tried in the order given.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class UnitySingletonAttribute : Attribute
{
    public enum Type
    {
        /// <summary>The instance is placed in a scene (or spawned there); it is only searched for.</summary>
        ExistsInScene,
        /// <summary>The prefab at the resources path is loaded and instantiated.</summary>
        LoadedFromResources,
        /// <summary>A new GameObject is made with the component added.</summary>
        CreateOnNewGameObject,

        SceneOnly = ExistsInScene,
        SceneInstance = ExistsInScene,
        Persistent = ExistsInScene,
        DontDestroyOnLoad = ExistsInScene,
        TransitionToDDOL = ExistsInScene,
        Global = ExistsInScene,
        Local2 = ExistsInScene,
        OnDemand = ExistsInScene,
        Everytime = ExistsInScene,
        Duplicate = ExistsInScene,
        DestroyDuplicates = ExistsInScene,

        Instance = LoadedFromResources,
        Prefab = LoadedFromResources,
        Local4 = LoadedFromResources,
        DestroyOnLoad = LoadedFromResources,
        CreateNewIfNotExists = LoadedFromResources,
        CreateAndMarkAsPersistent = LoadedFromResources,

        Game = CreateOnNewGameObject,
        CreateOnLoad = CreateOnNewGameObject,
        CreateAutomatically = CreateOnNewGameObject,
        AutoCreateIfNone = CreateOnNewGameObject,
        SingletonPersists = CreateOnNewGameObject,
        Lazy = CreateOnNewGameObject,
    }

    public readonly Type[] types;
    public readonly string resourcesLoadPath;
    /// <summary>A later instance that wakes while one is live is destroyed.</summary>
    public readonly bool bGlobalSingleton;

    /// <summary>The instance is kept across scene loads (DontDestroyOnLoad).</summary>
    public bool Persistent { get; set; }

    public UnitySingletonAttribute(Type type = Type.ExistsInScene, bool destroyOnLoad = true, string resourcesLoadPath = "", bool useDontDestroyOnLoad = false, bool bGlobalSingleton = false)
        : this(new Type[] { type }, destroyOnLoad, resourcesLoadPath, useDontDestroyOnLoad, bGlobalSingleton)
    {
    }

    public UnitySingletonAttribute(Type[] types, bool destroyOnLoad = true, string resourcesLoadPath = "", bool useDontDestroyOnLoad = false, bool bGlobalSingleton = false)
    {
        this.types = types;
        this.resourcesLoadPath = resourcesLoadPath;
        this.bGlobalSingleton = bGlobalSingleton;
        Persistent = !destroyOnLoad || useDontDestroyOnLoad;
    }
}
