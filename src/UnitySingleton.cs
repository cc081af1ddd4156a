using System;
using UnityEngine;

/// <summary>
/// One instance of T for the game. Instance returns the live one, else gets one as T's
/// UnitySingletonAttribute allows, in its order: found in the scene, instantiated from the prefab at
/// the resources path, or added to a new GameObject. T need not derive this class: callers then use
/// UnitySingleton&lt;T&gt;.Instance, and the instance is registered when first looked up.
/// </summary>
public abstract class UnitySingleton<T> : MonoBehaviour where T : Component
{
    private static T instance;
    private static UnitySingletonAttribute attribute;
    // Set while an instance is being made, so a lookup from its own Awake only searches the scene.
    private static bool bCreating;
    private static bool bLoadingAsync;
    private static Action<T> onLoadedAsync;
    private static bool bApplicationQuitting;

    private static UnitySingletonAttribute Attribute
    {
        get
        {
            if (attribute == null)
                attribute = (UnitySingletonAttribute)System.Attribute.GetCustomAttribute(typeof(T), typeof(UnitySingletonAttribute), true) ?? new UnitySingletonAttribute();
            return attribute;
        }
    }

    public static T Instance
    {
        get
        {
            if (!instance)
            {
                if (bCreating)
                    Register(FindObjectOfType<T>());
                else if (!bApplicationQuitting)
                    FindOrCreate(false);
            }
            return GetRawInstance();
        }
    }

    /// <summary>
    /// True while a live instance is registered; never finds or creates one.
    /// </summary>
    public static bool InstanceExists
    {
        get { return instance; }
    }

    /// <summary>
    /// The registered instance, or null; never finds or creates one.
    /// </summary>
    public static T GetRawInstance()
    {
        return instance ? instance : null;
    }

    public static void TouchInstance()
    {
        T temp = Instance;
    }

    /// <summary>
    /// Like TouchInstance, but a resources prefab is loaded asynchronously; onComplete then gets the
    /// instance, or null if none could be had.
    /// </summary>
    public static void TouchInstanceAsync(Action<T> onComplete)
    {
        if (instance || bApplicationQuitting)
        {
            onComplete?.Invoke(GetRawInstance());
            return;
        }

        // Calls made while the prefab loads wait for that one load.
        bool bAlreadyLoading = bLoadingAsync;
        onLoadedAsync += onComplete;
        if (bAlreadyLoading)
            return;

        if (!FindOrCreate(true))
            CompleteAsync();
    }

    private static void CompleteAsync()
    {
        Action<T> callbacks = onLoadedAsync;
        onLoadedAsync = null;
        callbacks?.Invoke(GetRawInstance());
    }

    /// <summary>
    /// Tries the attribute's types in order until one gives an instance. With bAsync a resources
    /// prefab is loaded asynchronously: returns true while that load runs.
    /// </summary>
    private static bool FindOrCreate(bool bAsync)
    {
        UnitySingletonAttribute attr = Attribute;
        foreach (UnitySingletonAttribute.Type type in attr.types)
        {
            switch (type)
            {
                case UnitySingletonAttribute.Type.ExistsInScene:
                    Register(FindObjectOfType<T>());
                    break;
                case UnitySingletonAttribute.Type.LoadedFromResources:
                    if (string.IsNullOrEmpty(attr.resourcesLoadPath))
                        break;
                    if (bAsync)
                    {
                        bLoadingAsync = true;
                        ResourceRequest request = Resources.LoadAsync<T>(attr.resourcesLoadPath);
                        request.completed += (operation) =>
                        {
                            if (!instance && !bApplicationQuitting && request.asset is T loaded && loaded)
                                Create(() => Instantiate(loaded));
                            bLoadingAsync = false;
                            CompleteAsync();
                        };
                        return true;
                    }
                    T prefab = Resources.Load<T>(attr.resourcesLoadPath);
                    if (prefab)
                        Create(() => Instantiate(prefab));
                    break;
                case UnitySingletonAttribute.Type.CreateOnNewGameObject:
                    Create(() => new GameObject(typeof(T).Name).AddComponent<T>());
                    break;
            }

            if (instance)
                break;
        }
        return false;
    }

    private static void Create(Func<T> create)
    {
        bCreating = true;
        try
        {
            Register(create());
        }
        finally
        {
            bCreating = false;
        }
    }

    private static void Register(T newInstance)
    {
        if (!newInstance)
            return;

        instance = newInstance;
        if (Attribute.Persistent && !newInstance.transform.parent)
            DontDestroyOnLoad(newInstance.gameObject);
    }

    /// <summary>
    /// The first instance to wake registers itself; a later one leaves it in place, and is
    /// destroyed if the singleton is global.
    /// </summary>
    protected virtual void Awake()
    {
        T self = this as T;
        if (!self)
            return;

        if (!instance)
            Register(self);
        else if (instance != self && Attribute.bGlobalSingleton)
            Destroy(gameObject);
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this))
            instance = null;
    }

    /// <summary>
    /// No instance is made after this, so nothing is recreated during shutdown.
    /// </summary>
    protected virtual void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }
}
