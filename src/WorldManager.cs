/*
 * Streams a square grid of chunk scenes in and out around the player characters, and also loads a
 * fixed list of extra scenes and on-request special scenes. On a running server, or in the editor,
 * Update polls on a timer: it loads every grid chunk near each player, then unloads loaded chunks
 * that are far from all players. Chunk coordinates map to scene names through a flat array built
 * in Awake, and two hash sets track which chunks are loaded and which are still available.
 * Scene-loaded and scene-unloaded events from HawkSceneManager are parsed back into chunk
 * coordinates to fire global and per-chunk callbacks. The component also sets physics gravity
 * while it lives and restores the earlier value when it is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HawkNetworking;
using UnityEngine.SceneManagement;

/// <summary>
/// Manages the loading and unloading of chunk scenes
/// </summary>
[ExecuteInEditMode]
[ExecuteAlways]
[DefaultExecutionOrder(-100)]
[UnitySingleton(Persistent = true)]
[RequireComponent(typeof(WorldManagerSleep))]
public class WorldManager : UnitySingleton<WorldManager> 
{
    // this should be a number divisible by grid size
    public const uint ChunkSize = 100;

    /// <summary>
    /// Seconds between streaming passes; Update ignores it whenever Application.isEditor is true,
    /// so in the editor a pass runs every frame.
    /// </summary>
    private const float UpdateInterval = 0.2f;

    /// <summary>
    /// Load radius in chunks around each player; with ChunkSize 100 this covers 200 world units
    /// each way, a 5x5 block of chunks.
    /// </summary>
    private const uint ViewDistance = 2;

    /// <summary>
    /// Unload radius measured in chunk units, not world units; GetMaxChunkDistanceSqr squares it to
    /// 25 so it can be compared with sqrMagnitude.
    /// </summary>
    private const float DestoryDistance = 5;

    private const float EditorDestoryDistance = 5;

    /// <summary>
    /// Prefix for every chunk scene name, as in "Master_3,-2"; TryParseChunkFromSceneName looks for
    /// this prefix plus an underscore to recognise chunk scenes, and an empty key skips building
    /// the scene table.
    /// </summary>
    [SerializeField]
    [HawkReadOnly]
    private string loadKey = "Master";

    /// <summary>
    /// Half-width of the grid in chunks: valid coordinates run from -worldSizeExtent to
    /// worldSizeExtent - 1 on both axes. A value of 0 makes IsChunkLoaded report every chunk as
    /// loaded, so LoadChunk never loads anything.
    /// </summary>
    [SerializeField]
    private uint worldSizeExtent = 10;

    /// <summary>
    /// Applied to Physics.gravity in Awake during play and on each SetGravity call.
    /// </summary>
    [SerializeField]
    private Vector3 gravity = Physics.gravity;

    /// <summary>
    /// Prepended to every chunk scene name that BatchAllChunkSceneNames builds.
    /// </summary>
    [SerializeField]
    private string directoryPath = "Game/Addressables/Scenes/WobblyIsland/";

    /// <summary>
    /// Chunks that can be loaded but don't have scenes yet
    /// </summary>
    private HashSet<Vector2Int> chunksAvaliable = new();

    /// <summary>
    /// Chunks that have currently loaded scenes
    /// </summary>
    private HashSet<Vector2Int> chunksLoaded = new();

    /// <summary>
    /// Extra scenes that are loaded after the master scene has loaded.
    /// </summary>
    [SerializeField]
    private string[] extraScenes;

    /// <summary>
    /// Special scenes that are loaded after by request
    /// </summary>
    [SerializeField]
    private string[] specialScenes;

    /// <summary>
    /// Scenes that are loaded inbetween the regular scenes
    /// e.g. scene containing trees placed randomly around the map
    /// </summary>
    private List<LoadUnloadSceneData> loadedExtraScenes = new();


    /// <summary>
    /// Specials scenes can be loaded/unloaded via requests
    /// </summary>
    private List<LoadUnloadSceneData> loadedSpecialScenes = new();

    /// <summary>
    /// Per-chunk callback lists keyed by chunk coordinate; an entry is removed once its list
    /// becomes empty, so a key is present only while at least one callback is registered.
    /// </summary>
    private Dictionary<Vector2Int, List<Action<Vector2Int>>> chunkLoadedCallbacks = new();
    private Dictionary<Vector2Int, List<Action<Vector2Int>>> chunkUnloadedCallbacks = new();

    /// <summary>
    /// Raised for every chunk scene load or unload that HawkSceneManager reports, before the
    /// per-chunk callbacks run.
    /// </summary>
    public Action<Vector2Int> onSceneChunkLoaded;
    public Action<Vector2Int> onSceneChunkUnloaded;
    /// <summary>
    /// Raised on the server whenever a tracked player character's WorldDynamicObject reports a
    /// chunk change.
    /// </summary>
    public Action<WorldDynamicObject> onPlayerChangedChunk;

    private HawkNetworkManager networkManager;

    /// <summary>
    /// Flat table of chunk scene data with (2 * worldSizeExtent) squared entries, indexed as x *
    /// dim + y after offsetting both coordinates by worldSizeExtent.
    /// </summary>
    private LoadUnloadSceneData[] allChunkScenes;
    
    /// <summary>
    /// Time.time of the last streaming pass.
    /// </summary>
    private float time;

    /// <summary>
    /// prevents sudden/unwanted loading of chunks
    /// </summary>
    private bool bWorldManagerAuto = true;

    /// <summary>
    /// Reused each pass to collect chunks to unload, so no new list is allocated per pass.
    /// </summary>
    private List<Vector2Int> distantChunkCache = new List<Vector2Int>();
    /// <summary>
    /// Extra scenes whose load HawkSceneManager has reported, kept apart from loadedExtraScenes,
    /// which records requests; HasLoadedExtraScenes compares its count with extraScenes.
    /// </summary>
    private List<LoadUnloadSceneData> extraScenesLoaded = new List<LoadUnloadSceneData>();
    /// <summary>
    /// Reused by UnloadScene to gather the network objects of a scene being unloaded.
    /// </summary>
    private List<HawkNetworkObject> destroyNetworkObjectBatch = new();

    /// <summary>
    /// Makes Update load the extra scenes once, on its first streaming pass.
    /// </summary>
    private bool bHasInitExtraScenes = false;

    /// <summary>
    /// Player positions in chunk units, rebuilt on every call to GetDistantChunks.
    /// </summary>
    private List<Vector2> validPlayerTransformPositionCache = new();

    /// <summary>
    /// Physics.gravity as it was before this component changed it, restored in OnDestroy.
    /// </summary>
    private Vector3 defaultGravity;

    /// <summary>
    /// Builds the chunk tables in edit mode as well as in play; only in play does it cache the
    /// network manager and swap gravity, saving the previous value first so OnDestroy can put it
    /// back.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        RetrieveAllAvaliableChunks();

        if (Application.isPlaying)
        {
            networkManager = HawkNetworkManager.DefaultInstance;
            defaultGravity = Physics.gravity;
            SetGravity(gravity);
        }
    }

    /// <summary>
    /// Subscribes to player assignment only if a GameInstance exists when this is enabled; scene
    /// events are always subscribed during play.
    /// </summary>
    private void OnEnable()
    {
        if (Application.isPlaying)
        {
            if(GameInstance.Instance)
            {
                GameInstance.Instance.onAssignedPlayerCharacter += OnAssignedPlayerCharacter;
                GameInstance.Instance.onUnassignedPlayerCharacter += OnUnassignedPlayerCharacter;
            }
            HawkSceneManager.onSceneLoaded += OnSceneLoaded;
            HawkSceneManager.onSceneUnloaded += OnSceneUnloaded;
        }
    }

    private void OnDisable()
    {
        if (Application.isPlaying)
        {
            // InstanceExists is checked instead of Instance, presumably so that shutting down does
            // not trigger creation of a new GameInstance; removing handlers that were never added
            // has no effect.
            if (GameInstance.InstanceExists)
            {
                GameInstance.Instance.onAssignedPlayerCharacter -= OnAssignedPlayerCharacter;
                GameInstance.Instance.onUnassignedPlayerCharacter -= OnUnassignedPlayerCharacter;
            }
            HawkSceneManager.onSceneLoaded -= OnSceneLoaded;
            HawkSceneManager.onSceneUnloaded -= OnSceneUnloaded;
        }
    }

    private void OnDestroy()
    {
        if(Application.isPlaying)
        {
            Physics.gravity = defaultGravity;
        }
    }

    /// <summary>
    ///     Add a callback of what happens when a chunk is unloaded
    /// </summary>
    /// <param name="chunk"></param>
    /// <param name="action"></param>
    public void AddOnChunkUnloadedCallback(Vector2Int chunk, Action<Vector2Int> action)
    {
        if (chunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> currentCallbacks))
        {
            currentCallbacks.Add(action);
        }
        else
        {
            currentCallbacks = new();
            currentCallbacks.Add(action);
            chunkUnloadedCallbacks.Add(chunk, currentCallbacks);
        }
    }

    /// <summary>
    ///     Remove a callback of what happens when a chunk is unloaded
    /// </summary>
    /// <param name="chunk"></param>
    /// <param name="action"></param>
    public void RemoveOnChunkUnloadedCallback(Vector2Int chunk, Action<Vector2Int> action)
    {
        // Remove takes out only the first matching action; the dictionary entry is dropped once
        // the list is empty.
        if (chunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> currentCallbacks))
        {
            if (currentCallbacks.Remove(action))
            {
                if (currentCallbacks.Count == 0)
                {
                    chunkUnloadedCallbacks.Remove(chunk);
                }
            }
        }
    }

    /// <summary>
    ///     Add a callback of what happens when a chunk is loaded
    /// </summary>
    /// <param name="chunk"></param>
    /// <param name="action"></param>
    public void AddOnChunkLoadedCallback(Vector2Int chunk, Action<Vector2Int> action)
    {
        if (chunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> currentCallbacks))
        {
            currentCallbacks.Add(action);
        }
        else
        {
            currentCallbacks = new();
            currentCallbacks.Add(action);
            chunkLoadedCallbacks.Add(chunk, currentCallbacks);
        }
    }

    /// <summary>
    ///     Remove a callback of what happens when a chunk is loaded
    /// </summary>
    /// <param name="chunk"></param>
    /// <param name="action"></param>
    public void RemoveOnChunkLoadedCallback(Vector2Int chunk, Action<Vector2Int> action)
    {
        // Mirrors RemoveOnChunkUnloadedCallback: first matching action removed, entry dropped when
        // empty.
        if (chunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> currentCallbacks))
        {
            if (currentCallbacks.Remove(action))
            {
                if (currentCallbacks.Count == 0)
                {
                    chunkLoadedCallbacks.Remove(chunk);
                }
            }
        }
    }

    /// <summary>
    ///     Get all avaliable chunks in world
    /// </summary>
    private void RetrieveAllAvaliableChunks()
    {
        BatchAllChunkSceneNames();

        chunksAvaliable.Clear();
        chunksLoaded.Clear();

        for (int x = -(int)worldSizeExtent; x < worldSizeExtent; x++)
        {
            for (int y = -(int)worldSizeExtent; y < worldSizeExtent; y++)
            {
                Vector2Int chunk = new Vector2Int(x, y);
                chunksAvaliable.Add(chunk);
            }
        }
    }

    /// <summary>
    /// Builds one scene data entry per chunk in row-major order; e.g. with extent 10, dim is 20 and
    /// chunk (3, -2) sits at x = 13, y = 8, index 13 * 20 + 8 = 268, the same index
    /// GetChunkSceneName computes. When loadKey is empty the table is not rebuilt.
    /// </summary>
    private void BatchAllChunkSceneNames()
    {
        if (string.IsNullOrEmpty(loadKey))
        {
            return;
        }

        int dim = (int)worldSizeExtent * 2;

        int totalSize = dim * dim;

        allChunkScenes = new LoadUnloadSceneData[totalSize];

        for (int x = 0; x < dim; x++)
        {
            for (int y = 0; y < dim; y++)
            {
                int index = (x * dim) + y;

                int chunkX = -(int)worldSizeExtent + x;
                int chunkY = -(int)worldSizeExtent + y;

                string chunkScene = directoryPath + loadKey + "_" + chunkX + "," + chunkY;

                allChunkScenes[index] = new(chunkScene, true);
            }
        }
    }

    /// <summary>
    ///     Load all chunks in world
    /// </summary>
    public void LoadAllChunks()
    {
        // Iterates a copy because LoadChunk removes each loaded chunk from chunksAvaliable.
        foreach (Vector2Int chunk in chunksAvaliable.ToArray())
        {
            LoadChunk(chunk);
        }
    }

    /// <summary>
    ///     Unload all chunks in world
    /// </summary>
    public void UnloadAllChunks()
    {
        // Iterates a copy because UnloadChunk removes chunks from chunksLoaded.
        foreach (Vector2Int chunk in chunksLoaded.ToArray())
        {
            UnloadChunk(chunk);
        }
    }

    /// <summary>
    /// Requests each configured extra scene; a null list does nothing.
    /// </summary>
    public void LoadExtraScenes()
    {
        if (extraScenes != null)
        {
            for (int i = 0; i < extraScenes.Length; i++)
            {
                string extraScene = extraScenes[i];
                LoadExtraScene(extraScene);
            }

        }
    }

    public void LoadExtraScene(string extraScene)
    {
        LoadExtraScene(new LoadUnloadSceneData(extraScene, true));
    }

    /// <summary>
    /// Records the scene only if LoadScene issued a request, so a scene that is already open is not
    /// tracked here.
    /// </summary>
    public void LoadExtraScene(LoadUnloadSceneData extraScene)
    {
        if (!loadedExtraScenes.Contains(extraScene))
        {
            if (!LoadScene(extraScene))
            {
                return;
            }
            loadedExtraScenes.Add(extraScene);
        }
    }

    public void UnloadExtraScenes()
    {
        if (loadedExtraScenes != null)
        {
            // Walks backwards because each successful UnloadExtraScene removes its entry from this
            // list.
            for (int i = loadedExtraScenes.Count -1; i >= 0; i--)
            {
                UnloadExtraScene(loadedExtraScenes[i]);
            }
        }
    }

    public void UnloadExtraScene(string extraScene)
    {
        UnloadExtraScene(new LoadUnloadSceneData(extraScene));
    }

    /// <summary>
    /// The entry stays in loadedExtraScenes when the scene is not currently loaded.
    /// </summary>
    public void UnloadExtraScene(LoadUnloadSceneData extraScene)
    {
        if (!UnloadScene(extraScene))
        {
            return;
        }
        loadedExtraScenes.Remove(extraScene);
    }

    /// <summary>
    /// During play only the server streams chunks; in edit mode there is no network check, so
    /// chunks stream around players in the editor too.
    /// </summary>
    private void Update()
    {
        if (Application.isPlaying)
        {
            if (!networkManager || !networkManager.IsServer())
            {
                return;
            }
        }

        if (Time.time - time >= UpdateInterval || Application.isEditor)
        {
            time = Time.time;

            if (bWorldManagerAuto)
            {
                LoadPlayerChunks();

                // Distant chunks are collected into a separate list first, because unloading
                // removes from chunksLoaded and that set cannot change while it is being
                // enumerated.
                GetDistantChunks(GameInstance.Instance.GetPlayerControllers(), distantChunkCache);

                UnloadChunks(distantChunkCache);
            }
            else
            {
                // In manual mode each pass checks held keys: 1 loads around players, 2 unloads
                // every chunk.
                if (Input.GetKey(KeyCode.Alpha1))
                {
                    LoadPlayerChunks();
                }

                if (Input.GetKey(KeyCode.Alpha2))
                {
                    UnloadAllChunks();
                }
            }

            // Runs after the first chunk pass, whether or not auto mode is on.
            if (!bHasInitExtraScenes)
            {
                bHasInitExtraScenes = true;
                LoadExtraScenes();
            }
        }
    }

    /// <summary>
    ///     Ensures that player chunks are loaded
    /// </summary>
    public void LoadPlayerChunks()
    {
        List<PlayerController> playerControllers = GameInstance.Instance.GetPlayerControllers();

        for (int p = 0; p < playerControllers.Count; p++)
        {
            if (playerControllers[p].GetPlayerTransform())
            {
                LoadChunksAroundTransform(playerControllers[p].GetPlayerTransform());
            }
        }
    }

    /// <summary>
    ///     Return true if chunk is loaded
    /// </summary>
    /// <param name="chunkPosition"></param>
    /// <returns></returns>
    public bool IsChunkLoaded(Vector2Int chunkPosition)
    {
        if (worldSizeExtent is 0)
        {
            return true;
        }

        return chunksLoaded.Contains(chunkPosition);
    }

    private bool IsChunkAvaliable(Vector2Int chunkPosition)
    {
        return chunksAvaliable.Contains(chunkPosition);
    }

    /// <summary>
    /// Out-of-grid coordinates give null scene data and are ignored. If a scene with the same name
    /// is already open, LoadScene returns false and the chunk stays in the available set.
    /// </summary>
    public void LoadChunk(Vector2Int chunkPosition)
    {
        if (!IsChunkLoaded(chunkPosition))
        {
            LoadUnloadSceneData sceneData = GetChunkSceneName(chunkPosition);

            if (sceneData is null)
            {
                return;
            }

            if (!LoadScene(sceneData))
            {
                return;
            }

            chunksLoaded.Add(chunkPosition);
            chunksAvaliable.Remove(chunkPosition);
        }
    }

    /// <summary>
    /// The chunk stays marked as loaded when its scene is not currently valid, so a later pass
    /// tries again.
    /// </summary>
    private void UnloadChunk(Vector2Int chunkPosition)
    {
        if (IsChunkLoaded(chunkPosition))
        {
            LoadUnloadSceneData sceneData = GetChunkSceneName(chunkPosition);

            if (!UnloadScene(sceneData))
            {
                return;
            }

            chunksLoaded.Remove(chunkPosition);
            chunksAvaliable.Add(chunkPosition);
        }
    }

    private void UnloadChunks(List<Vector2Int> chunks)
    {
        // reverse due to indexing issue
        for (int i = chunks.Count - 1; i >= 0; i--)
        {
            UnloadChunk(chunks[i]);
        }
    }

    /// <summary>
    ///     Unload a special scene that was manually loaded at runtime
    /// </summary>
    /// <param name="sceneName"></param>
    /// <returns></returns>
    public bool UnloadSpecialScene(string sceneName)
    {
        return UnloadSpecialScene(new LoadUnloadSceneData(sceneName));
    }

    /// <summary>
    /// Matches loaded entries by GetPath and removes only the first match; a scene that is not
    /// loaded gives a warning and false.
    /// </summary>
    public bool UnloadSpecialScene(LoadUnloadSceneData sceneData)
    {

        if (!IsSpecialSceneLoaded(sceneData))
        {
            Debug.LogWarning("Special scene is not loaded: " + sceneData);
            return false;
        }

        if(UnloadScene(sceneData))
        {
            for (int i = 0; i < loadedSpecialScenes.Count; i++)
            {
                if(loadedSpecialScenes[i].GetPath() == sceneData.GetPath())
                {
                    loadedSpecialScenes.RemoveAt(i);
                    break;
                }
            }
            return true;
        }

        return false;
    }

    /// <summary>
    ///     Load a special scene at runtime
    /// </summary>
    /// <param name="sceneName"></param>
    /// <returns></returns>
    public bool LoadSpecialScene(string sceneName)
    {
        return LoadSpecialScene(new LoadUnloadSceneData(sceneName));
    }

    /// <summary>
    /// A special scene is loaded only if its raw path exactly equals an entry in specialScenes; one
    /// that is already loaded returns false without logging.
    /// </summary>
    public bool LoadSpecialScene(LoadUnloadSceneData sceneData)
    {

        if (IsSpecialSceneLoaded(sceneData))
        {
            return false;
        }

        if (IsSpecialScene(sceneData))
        {
            if (LoadScene(sceneData))
            {
                loadedSpecialScenes.Add(sceneData);
                return true;
            }
            else
            {
                return false;
            }
        }

        Debug.LogError("Special scene is not registered in WorldManager: " + sceneData.GetPathRaw());
        return false;
    }

    /// <summary>
    /// Compares by GetPath string, so separate LoadUnloadSceneData instances for the same scene
    /// count as the same one.
    /// </summary>
    public bool IsSpecialSceneLoaded(LoadUnloadSceneData sceneData)
    {
        for (int i = 0; i < loadedSpecialScenes.Count; i++)
        {
            if(loadedSpecialScenes[i].GetPath() == sceneData.GetPath())
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns true as soon as the asynchronous load is requested, not when it completes; callers
    /// use this to decide whether to track the scene.
    /// </summary>
    private bool LoadScene(LoadUnloadSceneData sceneData)
    {
        // i.e. this is scene is not already loaded
        if (!SceneManager.GetSceneByName(sceneData.GetName()).IsValid())
        {
            HawkSceneManager.LoadSceneAsync(sceneData);

            return true;
        }

        return false;
    }

    /// <summary>
    /// The path hash is taken before the unload request. On the server, every spawned network
    /// behaviour whose scene path hash matches is collected and destroyed as one batch. Returns
    /// true on clients too, once the unload is requested.
    /// </summary>
    private bool UnloadScene(LoadUnloadSceneData sceneData)
    {
        Scene scene = sceneData.GetLoadedScene();

        if (!scene.IsValid())
        {
            return false;
        }

        int scenePathHashcode = scene.path.GetHashCode();

        HawkSceneManager.UnloadSceneAsync(sceneData);

        if (networkManager && networkManager.IsServer())
        {
            destroyNetworkObjectBatch.Clear();

            List<HawkNetworkBehaviour> spawnedNetworkBehaviours = networkManager.GetSpawnedNetworkBehaviours();

            for (int i = 0; i < spawnedNetworkBehaviours.Count; i++)
            {
                if (spawnedNetworkBehaviours[i].gameObject.scene.path.GetHashCode() == scenePathHashcode)
                {
                    destroyNetworkObjectBatch.Add(spawnedNetworkBehaviours[i].networkObject);
                }
            }

            networkManager.DestroyNetworkObjectBatch(destroyNetworkObjectBatch, false);
        }

        return true;
    }

    /// <summary>
    /// Loads every chunk in the square spanning ViewDistance chunks each way around the transform's
    /// horizontal (x, z) position.
    /// </summary>
    private void LoadChunksAroundTransform(Transform transform)
    {
        Vector3 transformPosition = transform.position;

        Vector2 position = new Vector2(transformPosition.x, transformPosition.z);

        // Example: a player at world x 250, z 50 gives min (50, -150) and max (450, 250), which
        // convert to chunks (0, -2) and (4, 2).
        Vector2 min = position - (Vector2Int.one * (int)ViewDistance * (int)ChunkSize);
        Vector2 max = position + (Vector2Int.one * (int)ViewDistance * (int)ChunkSize);

        Vector2Int minChunk = WorldToChunkSpace(min);
        Vector2Int maxChunk = WorldToChunkSpace(max);

        // Both bounds are inclusive. In the example this loads x from 0 to 4 and y from -2 to 2, a
        // 5x5 block of 25 chunks. Out-of-range chunks are dropped by GetChunkSceneName.
        for (int x = minChunk.x; x <= maxChunk.x; x++)
        {
            for (int y = minChunk.y; y <= maxChunk.y; y++)
            {
                Vector2Int chunk = new Vector2Int(x, y);
                LoadChunk(chunk);
            }
        }
    }

    /// <summary>
    /// Single-position variant of the check below: a loaded chunk is distant when it is at least
    /// the unload distance from this position.
    /// </summary>
    private void GetDistantChunks(Vector3 position, List<Vector2Int> distantChunks)
    {
        distantChunks.Clear();

        Vector2 chunkSpacePosition = new Vector2(position.x, position.z) / ChunkSize;

        float maxDistanceSqr = GetMaxChunkDistanceSqr();

        foreach (Vector2Int chunk in chunksLoaded)
        {
            float distanceSqr = (chunkSpacePosition - chunk).sqrMagnitude;

            if (distanceSqr >= maxDistanceSqr)
            {
                distantChunks.Add(chunk);
            }
        }
    }

    /// <summary>
    /// A chunk is kept if any player is within the unload distance of it, measured from the
    /// player's position in chunk units to the chunk's integer corner. Example: a player at world
    /// (250, 50) is (2.5, 0.5); chunk (7, 0) gives 20.25 + 0.25 = 20.5, under 25, so it stays,
    /// while chunk (8, 0) gives 30.5 and is unloaded. With no valid players, every loaded chunk is
    /// distant.
    /// </summary>
    private void GetDistantChunks(List<PlayerController> players, List<Vector2Int> distantChunks)
    {
        distantChunks.Clear();

        validPlayerTransformPositionCache.Clear();

        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].GetPlayerTransform())
            {
                Vector3 playerPosition = players[i].GetPlayerTransform().position;
                validPlayerTransformPositionCache.Add(new Vector2(playerPosition.x, playerPosition.z) / ChunkSize);
            }
        }

        float maxDistanceSqr = GetMaxChunkDistanceSqr();

        foreach (Vector2Int chunk in chunksLoaded)
        {
            bool distant = true;

            for (int i = 0; i < validPlayerTransformPositionCache.Count; i++)
            {
                float distanceSqr = (validPlayerTransformPositionCache[i] - chunk).sqrMagnitude;

                if (distanceSqr <= maxDistanceSqr)
                {
                    distant = false;
                    break;
                }
            }

            if (distant)
            {
                distantChunks.Add(chunk);
            }
        }
    }

    /// <summary>
    ///     Get all loaded chunks
    /// </summary>
    /// <returns></returns>
    public HashSet<Vector2Int> GetAllLoadedChunks()
    {
        return chunksLoaded;
    }

    /// <summary>
    ///     Query only all players chunks that are loaded
    /// </summary>
    /// <returns></returns>
    public HashSet<Vector2Int> GetAllPlayersChunks()
    {
        HashSet<Vector2Int> playersChunks = new();

        List<PlayerController> players = GameInstance.Instance.GetPlayerControllers();

        foreach(PlayerController player in players)
        {
            if (player.GetPlayerTransform())
            {
                Vector2Int playerChunk = WorldToChunkSpace(player.GetPlayerTransform().position);

                Vector2Int min = playerChunk - (Vector2Int.one * 1);
                Vector2Int max = playerChunk + (Vector2Int.one * 1);

                for (int x = min.x; x <= max.x; x++)
                {
                    for (int y = min.y; y <= max.y; y++)
                    {
                        playersChunks.Add(new(x, y));
                    }
                }
            }
        }

        return playersChunks;
    }

    /// <summary>
    ///     Try to retrieve chunk x and z from a scene name
    /// </summary>
    /// <param name="scenename"></param>
    /// <param name="chunk"></param>
    /// <returns></returns>
    private bool TryParseChunkFromSceneName(string scenename, out Vector2Int chunk)
    {
        chunk = Vector2Int.zero;

        if (scenename.Contains(loadKey + "_"))
        {
            int i = scenename.IndexOf('_');

            if (i >= 0)
            {
                scenename = scenename.Remove(0, i + 1);
                string[] chunksStrings = scenename.Split(',');
                if (chunksStrings.Length == 2)
                {
                    int chunkXIndex = int.Parse(chunksStrings[0]);
                    int chunkZIndex = int.Parse(chunksStrings[1]);
                    chunk = new(chunkXIndex, chunkZIndex);
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    ///     Check if the loaded scene is an extra scene
    /// </summary>
    /// <param name="sceneData"></param>
    /// <returns></returns>
    public bool IsSceneAnExtraScene(LoadUnloadSceneData sceneData)
    {
        string sceneName = sceneData.GetPathRaw();

        // would prefer a hashset here, but we need to be inspector-friendly
        for (int i = 0; i < extraScenes.Length; i++)
        {
            string extraScene = extraScenes[i];

            if(sceneName.Contains(extraScene))
            {
                return true;
            }
        }
        return false;
    }

    #region EVENTS

    /// <summary>
    ///     Handle the loading of a new scene
    /// </summary>
    /// <param name="sceneData"></param>
    private void OnSceneLoaded(LoadUnloadSceneData sceneData)
    {
        if (TryParseChunkFromSceneName(sceneData.GetName(), out Vector2Int chunk))
        {
            if(onSceneChunkLoaded != null)
            {
                onSceneChunkLoaded(chunk);
            }

            if(chunkLoadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> callbacks))
            {
                for (int i = 0; i < callbacks.Count; i++)
                {
                    callbacks[i].Invoke(chunk);
                }
            }
        }
        else if(IsSceneAnExtraScene(sceneData))
        {
            extraScenesLoaded.Add(sceneData);
        }
    }

    /// <summary>
    ///     Handle the unloading of a scene
    /// </summary>
    /// <param name="sceneData"></param>
    /// <param name="scenePath"></param>
    private void OnSceneUnloaded(LoadUnloadSceneData sceneData, string scenePath)
    {
        if (TryParseChunkFromSceneName(sceneData.GetName(), out Vector2Int chunk))
        {
            if(onSceneChunkUnloaded != null)
            {
                onSceneChunkUnloaded(chunk);
            }

            if(chunkUnloadedCallbacks.TryGetValue(chunk, out List<Action<Vector2Int>> callbacks))
            {
                for (int i = 0; i < callbacks.Count; i++)
                {
                    callbacks[i].Invoke(chunk);
                }
            }
        }
        else if (IsSceneAnExtraScene(sceneData))
        {
            extraScenesLoaded.Remove(sceneData);
        }
    }

    /// <summary>
    /// Only the server tracks player chunk changes; a character without a WorldDynamicObject is
    /// ignored.
    /// </summary>
    private void OnAssignedPlayerCharacter(PlayerCharacter playerCharacter)
    {
        if(!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        if (!playerCharacter)
        {
            return;
        }

        WorldDynamicObject worldDynamicObject = playerCharacter.GetWorldDynamicPosition();

        if (worldDynamicObject)
        {
            worldDynamicObject.onChangedChunkPosition += OnPlayerChangedChunkPosition;
        }
    }

    /// <summary>
    /// Removes the handler added in OnAssignedPlayerCharacter, under the same server and null
    /// checks.
    /// </summary>
    private void OnUnassignedPlayerCharacter(PlayerCharacter playerCharacter)
    {
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        if (!playerCharacter)
        {
            return;
        }

        WorldDynamicObject worldDynamicObject = playerCharacter.GetWorldDynamicPosition();

        if (worldDynamicObject)
        {
            worldDynamicObject.onChangedChunkPosition -= OnPlayerChangedChunkPosition;
        }
    }

    /// <summary>
    /// Forwards only the object; the previous and new chunk coordinates are not passed on.
    /// </summary>
    private void OnPlayerChangedChunkPosition(WorldDynamicObject worldDynamicObject, Vector2Int previousChunkPosition, Vector2Int newChunkPosition)
    {
        if (onPlayerChangedChunk != null)
        {
            onPlayerChangedChunk(worldDynamicObject);
        }
    }

    #endregion

    /// <summary>
    /// Returns 25 (5 squared), in chunk units squared, in both play and edit mode.
    /// </summary>
    public float GetMaxChunkDistanceSqr()
    {
        if (!Application.isPlaying)
        {
            return DestoryDistance * DestoryDistance;
        }
        return DestoryDistance * DestoryDistance; 
    }

    /// <summary>
    /// True once the count of reported extra scene loads equals the configured count, or always
    /// when the server type is EditorFakeServer.
    /// </summary>
    public bool HasLoadedExtraScenes()
    {
        return extraScenes.Length == extraScenesLoaded.Count || WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer;
    }

    /// <summary>
    /// Returns a default, invalid Scene for coordinates outside the grid.
    /// </summary>
    public Scene GetSceneByChunk(Vector2Int chunkPosition)
    {
        LoadUnloadSceneData sceneData = GetChunkSceneName(chunkPosition);

        if(sceneData is not null)
        {
            return sceneData.GetLoadedScene();
        }

        return new();
    }

    /// <summary>
    /// Out-of-range coordinates return null; in range, both axes are shifted into 0 to 2 * extent -
    /// 1 and used as a row-major index, e.g. (-10, -10) maps to index 0.
    /// </summary>
    public LoadUnloadSceneData GetChunkSceneName(Vector2Int chunkPosition)
    {
        if (chunkPosition.x < -worldSizeExtent ||
            chunkPosition.y < -worldSizeExtent ||
            chunkPosition.x >= worldSizeExtent ||
            chunkPosition.y >= worldSizeExtent)
        {
            return null;
        }

        chunkPosition.x += (int)worldSizeExtent;
        chunkPosition.y += (int)worldSizeExtent;

        return allChunkScenes[(chunkPosition.x * worldSizeExtent * 2) + chunkPosition.y];
    }

    /// <summary>
    /// Returns the chunk's minimum corner at y = 0; chunk (2, -1) maps to (200, 0, -100).
    /// </summary>
    public static Vector3 ChunkSpaceToWorld(Vector2Int chunkPos)
    {
        Vector3 worldPos = new Vector3(chunkPos.x, 0, chunkPos.y);

        worldPos.x *= ChunkSize;
        worldPos.z *= ChunkSize;

        return worldPos;
    }

    public static Vector3 ChunkSpaceToWorld(Vector2Int chunkPos, int chunkSize)
    {
        Vector3 worldPos = new Vector3(chunkPos.x, 0, chunkPos.y);

        worldPos.x *= chunkSize;
        worldPos.z *= chunkSize;

        return worldPos;
    }

    /// <summary>
    /// Floors, so negative positions round toward the lower chunk: x = -30 gives -1, not 0. The
    /// Vector2's y component is used as world z.
    /// </summary>
    public static Vector2Int WorldToChunkSpace(Vector2 position)
    {
        int chunkX = Mathf.FloorToInt(position.x / ChunkSize);
        int chunkZ = Mathf.FloorToInt(position.y / ChunkSize);

        return new Vector2Int(chunkX, chunkZ);
    }

    public static Vector2Int WorldToChunkSpace(Vector2 position, int chunkSize)
    {
        int chunkX = Mathf.FloorToInt(position.x / chunkSize);
        int chunkZ = Mathf.FloorToInt(position.y / chunkSize);

        return new Vector2Int(chunkX, chunkZ);
    }

    /// <summary>
    /// Ignores the y of the world position; only x and z select the chunk.
    /// </summary>
    public static Vector2Int WorldToChunkSpace(Vector3 position)
    {
        int chunkX = Mathf.FloorToInt(position.x / ChunkSize);
        int chunkZ = Mathf.FloorToInt(position.z / ChunkSize);

        return new Vector2Int(chunkX, chunkZ);
    }

    public static Vector2Int WorldToChunkSpace(Vector3 position, int chunkSize)
    {
        int chunkX = Mathf.FloorToInt(position.x / chunkSize);
        int chunkZ = Mathf.FloorToInt(position.z / chunkSize);

        return new Vector2Int(chunkX, chunkZ);
    }

    public bool IsWorldManagerAuto()
    {
        return bWorldManagerAuto;
    }

    /// <summary>
    /// Turning auto off stops the timed load and unload passes in Update and switches to the
    /// key-driven manual mode.
    /// </summary>
    public void SetWorldManagerAuto(bool bWorldManagerAuto)
    {
        this.bWorldManagerAuto = bWorldManagerAuto;
    }

    /// <summary>
    /// Exact raw-path match against the configured special scene list.
    /// </summary>
    public bool IsSpecialScene(LoadUnloadSceneData sceneData)
    {
        for (int i = 0; i < specialScenes.Length; i++)
        {
            if(specialScenes[i] == sceneData.GetPathRaw())
            {
                return true;
            }
        }
        return false;
    }

    public string[] GetExtraScenes()
    {
        return extraScenes;
    }

    public Vector3 GetGravity()
    {
        return gravity;
    }

    /// <summary>
    /// Changes both the stored value and the global Physics.gravity straight away.
    /// </summary>
    public void SetGravity(Vector3 gravity)
    {
        this.gravity = gravity;
        Physics.gravity = gravity;
    }
}
