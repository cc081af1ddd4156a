/*
 * Singleton that gives each local player its own GPU Instancer tree, detail and prefab managers,
 * each rendering only for that player's gameplay camera. A player is set up once both the
 * controller and its camera exist. The first player takes over the scene's main managers, and
 * every later player gets clones parented under this object. When a player is removed, its
 * managers leave every list. Main managers are disabled so they can be handed out again, and
 * clones are destroyed. Each frame, Update rotates the bUpdateExpensive flag through all active
 * managers. Render distances come from the graphics settings, and HasFinishedLoading reports when
 * every enabled manager is ready.
 */
using GPUInstancer;
using HawkNetworking;
using Steamworks.Data;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class WobblyTerrainTreeAndDetailManager : MonoBehaviour
{
    /// <summary>
    /// Bounds for the distances SetRenderDistance computes.
    /// </summary>
    const float MIN_TREES_DISTANCE = 500.0f;
    const float MAX_TREES_DISTANCE = 2500.0f;
    const float BILLBOARD_DETAIL_MIN_DISTANCE = 0.98f;
    const float BILLBOARD_TREE_MIN_DISTANCE = 0.95f;

    const float MIN_DETAILS_DISTANCE = 50;
    const float MAX_DETAILS_DISTANCE = 750;

    //  - - - - - -
    // Singleton
    //  - - - - - -

    static WobblyTerrainTreeAndDetailManager _Instance;
    /// <summary>
    /// Set in Awake, so it points at the most recently awakened instance and is null before any
    /// exists.
    /// </summary>
    public static WobblyTerrainTreeAndDetailManager Instance
    {
        get
        {
            return _Instance;
        }
    }

    //  - - - - - -

    [SerializeField] private WobblyTerrainDetailOverridesData overrideData;
    [SerializeField] private GPUInstancerPrefabPrototype[] prefabPrototypeTrees;

    /// <summary>
    /// Every manager from every player, in the order added. Update's round-robin walks this list.
    /// </summary>
    private List<GPUInstancerManager> allActiveManagers = new List<GPUInstancerManager>();
    private List<GPUInstancerTreeManager> allTreeManagers = new List<GPUInstancerTreeManager>();
    private List<GPUInstancerDetailManager> allDetailManagers = new List<GPUInstancerDetailManager>();
    private List<GPUInstancerPrefabManager> allPrefabManagers = new List<GPUInstancerPrefabManager>();

    /// <summary>
    /// The scene's original managers. AddGPUInstancer hands these out or clones them, and
    /// IsMainManager checks them so they are disabled instead of destroyed.
    /// </summary>
    private List<GPUInstancerTreeManager> main_TreeManagers = new List<GPUInstancerTreeManager>();
    private List<GPUInstancerDetailManager> main_DetailManagers = new List<GPUInstancerDetailManager>();
    private List<GPUInstancerPrefabManager> main_PrefabManagers = new List<GPUInstancerPrefabManager>();

    /// <summary>
    /// A key in any of these dictionaries means that player's managers of that kind already exist.
    /// It also decides whether the next player gets the main managers or clones.
    /// </summary>
    private Dictionary<PlayerController, List<GPUInstancerTreeManager>> player_treeManagersDic = new Dictionary<PlayerController, List<GPUInstancerTreeManager>>();
    private Dictionary<PlayerController, List<GPUInstancerDetailManager>> player_detailManagersDic = new Dictionary<PlayerController, List<GPUInstancerDetailManager>>();
    private Dictionary<PlayerController, List<GPUInstancerPrefabManager>> player_prefabManagersDic = new Dictionary<PlayerController, List<GPUInstancerPrefabManager>>();

    /// <summary>
    /// Kept so OnDestroy can unsubscribe from every controller it hooked.
    /// </summary>
    private List<PlayerController> connectedControllers = new List<PlayerController>();

    /// <summary>
    /// Persists across frames, so the expensive-update window moves on each frame instead of
    /// restarting.
    /// </summary>
    private int updateIndex;

    private bool bComputeShadersSupported;

    private float treeDistance = 2500;
    private float detailsDistance = 750;

    private void Awake()
    {
        _Instance = this;
        OnApplySettings();
        SaveGameManager.onApplySettings += OnApplySettings;
    }

    private void Start()
    {
    }

    private void Update()
    {
        int numPlayers = UnitySingleton<GameplayCameraManager>.Instance.Count();          // the amount of gameplay cameras equals the amount of players in the scene
        // Twice as many managers as there are gameplay cameras get the expensive flag each frame.
        int numCameras = numPlayers * 2;

        // With no managers, there is nothing to index, so the round-robin is skipped.
        if (allActiveManagers.Count == 0)
        {
            return;
        }

        // Clears every flag first, so only this frame's window is marked.
        for (int i = 0; i < allActiveManagers.Count; i++)
        {
            allActiveManagers[i].bUpdateExpensive = false;
        }

        // The list may have shrunk since last frame after a player was removed, so a stale index
        // is wrapped back to 0.
        if (updateIndex >= allActiveManagers.Count)
        {
            updateIndex = 0;
        }

        // Example: 2 cameras give 4 slots. With 7 managers and updateIndex 5, managers 5, 6, 0 and
        // 1 are flagged, and the index ends at 2. If there are more slots than managers, the index
        // wraps and some managers are flagged twice.
        for (int i = 0; i < numCameras; i++)
        {
            allActiveManagers[updateIndex].bUpdateExpensive = true;
            updateIndex++;
            if (updateIndex >= allActiveManagers.Count)
            {
                updateIndex = 0;
            }
        }
    }

    private void OnDestroy()
    {
        foreach (var playerController in connectedControllers)
        {
            if (playerController)
            {
                playerController.onGameplayCameraCreated -= OnPlayerControllerCameraAssigned;
                playerController.onLocalPlayeridAssigned -= OnLocalPlayerIDAssigned;
            }
        }

        SaveGameManager.onApplySettings -= OnApplySettings;

        // GameInstance handlers are only removed when that singleton exists.
        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.onAssignedPlayerController -= OnPlayerControllerAssigned;
            UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController -= OnPlayerControllerUnassigned;
        }
    }

    private void OnPlayerControllerAssigned(PlayerController playerController)
    {

        // Only local controllers are tracked, and the Contains check keeps duplicates out of
        // connectedControllers.
        if (playerController && playerController.IsLocal())
        {
            if (!connectedControllers.Contains(playerController))
            {
                connectedControllers.Add(playerController);
            }

            GameplayCamera gameplayCamera = playerController.GetGameplayCamera();
            // If the camera already exists, setup runs now. Otherwise it waits for
            // onGameplayCameraCreated, which calls back into OnPlayerControllerCameraAssigned.
            if (gameplayCamera)
            {
                OnPlayerControllerCameraAssigned(playerController, gameplayCamera);                
                return;
            }

            playerController.onGameplayCameraCreated += OnPlayerControllerCameraAssigned;
        }
    }
    private void OnPlayerControllerCameraAssigned(PlayerController playerController, GameplayCamera gameplayCamera)
    {
        if (!playerController || !gameplayCamera)
        {
            return;
        }

        playerController.GetLocalPlayerid();
        // Removing before adding keeps exactly one subscription. When the ID arrives,
        // OnLocalPlayerIDAssigned re-runs OnPlayerControllerAssigned, and the dictionary checks in
        // AddGPUInstancer stop duplicate setup.
        playerController.onLocalPlayeridAssigned -= OnLocalPlayerIDAssigned;
        playerController.onLocalPlayeridAssigned += OnLocalPlayerIDAssigned;

        // Camera setup is one-shot, so the camera-created handler is dropped.
        playerController.onGameplayCameraCreated -= OnPlayerControllerCameraAssigned;

        AddGPUInstancer(main_TreeManagers, allTreeManagers, allActiveManagers, playerController, gameplayCamera, player_treeManagersDic);
        AddGPUInstancer(main_DetailManagers, allDetailManagers, allActiveManagers, playerController, gameplayCamera, player_detailManagersDic);
        AddGPUInstancer(main_PrefabManagers, allPrefabManagers, allActiveManagers, playerController, gameplayCamera, player_prefabManagersDic);
        OnApplySettings();
    }
    private void AddGPUInstancer<T>(List<T> mainManagers, List<T> allManagersOfType, List<GPUInstancerManager> allManagers, PlayerController playerController, GameplayCamera gameplayCamera, Dictionary<PlayerController, List<T>> playerManagersDic) where T : GPUInstancerManager
    {
        // A player already in the dictionary is left alone, and the loading-screen call below is
        // skipped.
        if (playerManagersDic.ContainsKey(playerController))
        {
            return;
        }

        List<T> instancedManagers = new List<T>();
        // The first player reuses the scene's own managers; every later player gets clones
        // parented under this object. Removing the first player disables those scene managers so they can be reused.
        if (playerManagersDic.Count == 0)
        {
            instancedManagers.AddRange(mainManagers);
        }
        else
        {
            foreach (T manager in mainManagers)
            {
                T instance = default;
                instance = Instantiate(manager);
                instance.transform.parent = transform;
                instancedManagers.Add(instance);
            }
        }

        foreach (T instance in instancedManagers)
        {
            if (instance)
            {
                // Binds the manager to this player's camera only. Toggling enabled runs the
                // component's OnDisable and OnEnable again with that camera set.
                instance.cameraData.renderOnlySelectedCamera = true;
                instance.autoSelectCamera = false;
                instance.SetCamera(gameplayCamera.GetCamera());
                instance.enabled = false;
                instance.enabled = true;
            }
        }
        // The managers are registered in the per-type list, the combined list and the player's
        // dictionary entry. RemoveGPUInstancer undoes all three.
        allManagersOfType.AddRange(instancedManagers);
        playerManagersDic.Add(playerController, instancedManagers);
        allManagers.AddRange(instancedManagers);

        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(this, false);
    }
    private void RemoveGPUInstancer<T>(PlayerController playerController, List<T> allManagersOfType, List<GPUInstancerManager> allManagers, Dictionary<PlayerController, List<T>> playerManagersDic) where T : GPUInstancerManager
    {
        List<T> removedManagers;
        // A controller with no entry is a no-op.
        if (playerManagersDic.TryGetValue(playerController, out removedManagers))
        {
            foreach(T manager in removedManagers)
            {
                allManagers.Remove(manager);
                allManagersOfType.Remove(manager);

                // Main managers are only disabled, because AddGPUInstancer reuses them once the
                // dictionary is empty again. Example: if the first player leaves while a second
                // remains, the next joiner still gets clones, and the main managers stay disabled.
                if (IsMainManager(manager))
                {
                    manager.enabled = false;
                }
                else
                {
                    Destroy(manager.gameObject);
                }
            }

            playerManagersDic.Remove(playerController);
        }
    }

    private bool IsMainManager(GPUInstancerManager manager)
    {
        // Compares by reference against all three main lists.
        return main_TreeManagers.Exists(m => m == manager) || main_DetailManagers.Exists(m => m == manager) || main_PrefabManagers.Exists(m => m == manager);
    }

    private void OnLocalPlayerIDAssigned(PlayerController playerController, int localPlayerID)
    {
        // One-shot handler, unsubscribed before re-running the player setup path.
        playerController.onLocalPlayeridAssigned -= OnLocalPlayerIDAssigned;

        OnPlayerControllerAssigned(playerController);
    }

    private void OnPlayerControllerUnassigned(PlayerController playerController)
    {
        // Drops the player from all three manager families. A player that was never set up passes
        // through unchanged.
        connectedControllers.Remove(playerController);

        RemoveGPUInstancer(playerController, allTreeManagers, allActiveManagers, player_treeManagersDic);
        RemoveGPUInstancer(playerController, allDetailManagers, allActiveManagers, player_detailManagersDic);
        RemoveGPUInstancer(playerController, allPrefabManagers, allActiveManagers, player_prefabManagersDic);
    }

    private void OnApplySettings()
    {
        SaveGraphicsData saveGraphicsData = SaveGameManager.Instance.GetGraphicsData();
        if (saveGraphicsData != null)
        {
            SetRenderDistance(saveGraphicsData.renderDistance);
        }
    }

    private void SetRenderDistance(float renderDistance)
    {
        // The graphics setting is remapped from the 0.4–1.0 range onto 0–1 before it is scaled.
        renderDistance = HawkMathUtils.ConvertRange(renderDistance, 0.4f, 1.0f, 0.0f, 1.0f);

        // Example: a remapped value of 0.5 gives trees 1250 and details 375. A value of 0 clamps
        // to 500 and 50, and values above 1 clamp to 2500 and 750.
        treeDistance = renderDistance * MAX_TREES_DISTANCE;
        treeDistance = Mathf.Clamp(treeDistance, MIN_TREES_DISTANCE, MAX_TREES_DISTANCE);

        detailsDistance = renderDistance * MAX_DETAILS_DISTANCE;
        detailsDistance = Mathf.Clamp(detailsDistance, MIN_DETAILS_DISTANCE, MAX_DETAILS_DISTANCE);
    }

    /// <summary>
    /// Disabled managers are ignored, and detail managers also need bHasFilledCells. With no
    /// managers registered, this returns true.
    /// </summary>
    public bool HasFinishedLoading()
    {
        foreach (GPUInstancerTreeManager manager in allTreeManagers)
        {
            if (manager.enabled)
            {
                if (!manager.isInitialized)
                {
                    return false;
                }
            }
        }

        foreach (GPUInstancerPrefabManager manager in allPrefabManagers)
        {
            if (manager.enabled)
            {
                if (!manager.isInitialized)
                {
                    return false;
                }
            }
        }

        foreach (GPUInstancerDetailManager manager in allDetailManagers)
        {
            if (manager.enabled)
            {
                if (!manager.isInitialized || !manager.bHasFilledCells)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
