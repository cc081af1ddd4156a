/*
 * Loads the per-player UI prefab through Addressables, binds it to a single PlayerController, and
 * passes that controller, this UI and the player's gameplay camera on to every
 * UIPlayerBasedElement and UIPlayerBasedCanvas beneath it. Awake force-hides the arcade and map
 * canvases and hands this UI to all children. The Completed callback of CreateInstanceAsync then
 * calls AssignPlayerController once; that call may wait for the camera and the Rewired player
 * through their events. Camera manager events refresh each canvas's match when cameras are
 * assigned or unassigned or viewports change. OnDestroy hides every child, clears
 * controller-change delegates and releases the Addressables instance.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

/// <summary>
/// This class is responsible for keeping track of a players ui.
/// </summary>
[DisallowMultipleComponent]
public class PlayerBasedUI : MonoBehaviour
{
    [SerializeField]
    private UIPlayerBasedGameplayCanvas gameplayCanvas;

    [SerializeField]
    private UIPlayerBasedJobCanvas jobCanvas;

    [SerializeField]
    private UIPlayerBasedGamemodeCanvas gamemodeCanvas;

    [SerializeField]
    private UIPlayerBasedDeveloperCanvas developerCanvas;

    [SerializeField]
    private UIPlayerBasedPromptCanvas promptCanvas;

    [SerializeField]
    private UIPlayerBasedMissionCanvas missionCanvas;

    [SerializeField]
    private UIPlayerBasedArcadeMachineCanvas arcadeMachineCanvas;

    [SerializeField]
    private UIPlayerBasedEffectsCanvas effectsCanvas;

    [SerializeField]
    private UIPlayerBasedMapCanvas mapCanvas;

    /// <summary>
    /// Set once by AssignPlayerController; a second assignment throws.
    /// </summary>
    private PlayerController playerController;
    private PlayerEventSystem playerEventSystem;
    /// <summary>
    /// Stored by SetCamera and read by AttachTo_Internal and UpdateMatch; it stays null until a
    /// non-null camera arrives.
    /// </summary>
    private GameplayCamera gameplayCamera;
    /// <summary>
    /// Rewired player captured by OnRewiredPlayerAssigned, used here only to clear delegates in
    /// OnDestroy; GetRewiredPlayer reads the player live instead.
    /// </summary>
    private Rewired.Player player;

    /// <summary>
    /// The callback is invoked only when instantiation succeeds and the root has a PlayerBasedUI;
    /// on failure nothing is reported, and a null callback is allowed.
    /// </summary>
    public static void CreateInstanceAsync(PlayerController playerController, System.Action<PlayerBasedUI> onPlayerBasedUICreated)
    {
        // trackHandle: true lets the instance be released later by passing the GameObject to
        // Addressables.ReleaseInstance, as OnDestroy does.
        AsyncOperationHandle<GameObject> resourceRequest = Addressables.InstantiateAsync("Game/Prefabs/UI/Player-Based-UI.prefab", instantiateInWorldSpace: false, trackHandle: true);
        resourceRequest.Completed += x =>
        {
            if (resourceRequest.Status == AsyncOperationStatus.Succeeded)
            {
                PlayerBasedUI playerBasedUI = resourceRequest.Result.GetComponent<PlayerBasedUI>();
                if (playerBasedUI)
                {
                    // If the prefab root is active, Awake has already run during instantiation, so
                    // children hold this UI before the controller is assigned.
                    playerBasedUI.AssignPlayerController(playerController);

                    if (onPlayerBasedUICreated != null)
                    {
                        onPlayerBasedUICreated(playerBasedUI);
                    }
                }
            }
        };
    }


    protected void Awake()
    {
        // Null-conditional calls skip canvases that are not assigned in the prefab.
        arcadeMachineCanvas?.ForceHide();
        mapCanvas?.ForceHide();

        SetupPlayerUI();
    }

    private void OnEnable()
    {
        // Subscriptions are made only if a camera manager exists when the component is enabled; a
        // manager created later is not subscribed to.
        if (UnitySingleton<GameplayCameraManager>.Instance)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.AddCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.AddCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.Instance.onCamerasViewPortsUpdated.AddCallback(OnCamerasViewPortsUpdated);
        }
    }

    private void OnDisable()
    {
        // Mirrors the OnEnable subscriptions; removal is skipped when no manager instance exists.
        if (UnitySingleton<GameplayCameraManager>.InstanceExists)
        {
            UnitySingleton<GameplayCameraManager>.Instance.onCameraAssigned.RemoveCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.Instance.onCameraUnassigned.RemoveCallback(OnCameraAddedRemoved);
            UnitySingleton<GameplayCameraManager>.Instance.onCamerasViewPortsUpdated.RemoveCallback(OnCamerasViewPortsUpdated);
        }
    }


    private void OnDestroy()
    {
        // Passing true includes inactive children, so hidden elements are also hidden on teardown.
        UIPlayerBasedElement[] playerBasedElements = GetComponentsInChildren<UIPlayerBasedElement>(true);
        for (int i = 0; i < playerBasedElements.Length; i++)
        {
            playerBasedElements[i].Hide();
        }

        UIPlayerBasedCanvas[] playerBasedCanvases = GetComponentsInChildren<UIPlayerBasedCanvas>(true);
        for (int i = 0; i < playerBasedCanvases.Length; i++)
        {
            playerBasedCanvases[i].Hide();
        }

        // Null when the Rewired player was never assigned, which happens when
        // OnRewiredPlayerAssigned has not yet fired.
        if (player != null)
        {
            player.controllers.ClearLastActiveControllerChangedDelegates();
        }

        // Releases the tracked Addressables instance created in CreateInstanceAsync.
        Addressables.ReleaseInstance(gameObject);
    }

    /// <summary>
    /// This will assign this ui to all ui elements 
    /// </summary>
    private void SetupPlayerUI()
    {
        UIPlayerBasedElement[] playerBasedElements = GetComponentsInChildren<UIPlayerBasedElement>(true);
        for (int i = 0; i < playerBasedElements.Length; i++)
        {
            playerBasedElements[i].AssignPlayerBasedUI(this);
        }

        UIPlayerBasedCanvas[] playerBasedCanvases = GetComponentsInChildren<UIPlayerBasedCanvas>(true);
        for (int i = 0; i < playerBasedCanvases.Length; i++)
        {
            playerBasedCanvases[i].AssignPlayerBasedUI(this);
        }
    }

    /// <summary>
    /// This will assign the camera to all ui elements that require the camera
    /// </summary>
    private void SetCamera(GameplayCamera camera)
    {
        // A null camera is ignored and the previously stored camera is kept.
        if(!camera)
        {
            return;
        }

        gameplayCamera = camera;
        UICamera uiCamera = camera.GetUICamera();

        // The gameplay camera is stored even without a UI camera, but canvases are then left
        // unchanged until a later call.
        if (uiCamera)
        {
            UIPlayerBasedCanvas[] playerBasedCanvases = GetComponentsInChildren<UIPlayerBasedCanvas>(true);
            for (int i = 0; i < playerBasedCanvases.Length; i++)
            {
                playerBasedCanvases[i].SetCamera(uiCamera.GetCamera());
                playerBasedCanvases[i].SetMatch(gameplayCamera);
                // Each canvas's local scale is reset to one after it is bound to the camera.
                playerBasedCanvases[i].transform.localScale = Vector3.one;

            }
        }
    }

    /// <summary>
    /// This will attach the children of the given element to this ui
    /// </summary>
    public void AttachTo(UIElement element)
    {
        // These lookups omit includeInactive, so only active children of the given element are
        // attached.
        UIPlayerBasedElement[] playerBasedElements = element.GetComponentsInChildren<UIPlayerBasedElement>();
        UIPlayerBasedCanvas[] playerBasedCanvasi = element.GetComponentsInChildren<UIPlayerBasedCanvas>();
        
        for(int i = 0; i < playerBasedElements.Length; i++)
        {
            AttachTo_Internal(playerBasedElements[i]);
        }
        for (int i = 0; i < playerBasedCanvasi.Length; i++)
        {
            AttachTo_Internal(playerBasedCanvasi[i]);
        }
    }

    private void AttachTo_Internal(UIPlayerBasedElement playerBasedElement)
    {
        playerBasedElement.AssignPlayerBasedUI(this);
        playerBasedElement.AssignPlayerController(this.playerController);
    }

    private void AttachTo_Internal(UIPlayerBasedCanvas playerBasedCanvas)
    {
        // Expects SetCamera to have stored a gameplay camera with a UI camera before any canvas is
        // attached.
        UICamera uiCamera = gameplayCamera.GetUICamera();
        playerBasedCanvas.AssignPlayerBasedUI(this);
        playerBasedCanvas.AssignPlayerController(this.playerController);

        playerBasedCanvas.SetCamera(uiCamera.GetCamera());
        playerBasedCanvas.SetMatch(gameplayCamera);
    }

    /// <summary>
    /// The parameter shadows the field and is not used; UpdateMatch works from the stored
    /// gameplayCamera.
    /// </summary>
    private void OnCameraAddedRemoved(GameplayCamera gameplayCamera)
    {
        UpdateMatch();
    }

    private void OnCamerasViewPortsUpdated()
    {
        UpdateMatch();
    }

    private void UpdateMatch()
    {
        // Until a camera is stored there is nothing to match against, so the events do nothing.
        if (!gameplayCamera)
        {
            return;
        }

        UIPlayerBasedCanvas[] playerBasedCanvases = GetComponentsInChildren<UIPlayerBasedCanvas>(true);
        for (int i = 0; i < playerBasedCanvases.Length; i++)
        {
            playerBasedCanvases[i].SetMatch(gameplayCamera);
        }
    }

    public void EnableCanvases()
    {
        // Only active children are found here, so inactive canvases keep their interactable state.
        IUICanvas[] canvases = GetComponentsInChildren<IUICanvas>();
        for (int i = 0; i < canvases.Length; i++)
        {
            canvases[i].SetInteractable(true);
        }
    }

    public void DisableCanvases()
    {
        IUICanvas[] canvases = GetComponentsInChildren<IUICanvas>();
        for (int i = 0; i < canvases.Length; i++)
        {
            canvases[i].SetInteractable(false);
        }
    }

    /// <summary>
    /// Only the first call assigns. A null argument leaves the field null, so a later call may
    /// still assign. Any non-null controller already assigned makes the next call throw.
    /// </summary>
    private void AssignPlayerController(PlayerController playerController)
    {
        if (!this.playerController)
        {
            this.playerController = playerController;
            if (playerController)
            {
                PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
                if (playerControllerInputManager)
                {
                    playerEventSystem = playerControllerInputManager.GetPlayerEventSystem();

                    // If the input manager already has a Rewired player it is captured now;
                    // otherwise capture waits for onRewiredPlayerAssigned.
                    if (playerControllerInputManager.GetRewiredPlayer() != null)
                    {
                        OnRewiredPlayerAssigned(playerControllerInputManager.GetRewiredPlayer());
                    }
                    else
                    {
                        playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
                    }
                }

                // The camera may not exist yet; OnGameplayCameraCreated then runs SetCamera when
                // the controller creates it.
                if (playerController.GetGameplayCamera())
                {
                    SetCamera(playerController.GetGameplayCamera());
                }
                else
                {
                    playerController.onGameplayCameraCreated += OnGameplayCameraCreated;
                }

                UIPlayerBasedElement[] playerBasedElements = GetComponentsInChildren<UIPlayerBasedElement>(true);
                for (int i = 0; i < playerBasedElements.Length; i++)
                {
                    UIPlayerBasedElement playerBasedElement = playerBasedElements[i];
                    // Children that already have a controller keep it; only unassigned ones
                    // receive this one.
                    if (!playerBasedElement.GetPlayerController())
                    {
                        playerBasedElement.AssignPlayerController(playerController);
                    }
                }

                UIPlayerBasedCanvas[] playerBasedCanvases = GetComponentsInChildren<UIPlayerBasedCanvas>(true);
                for (int i = 0; i < playerBasedCanvases.Length; i++)
                {
                    UIPlayerBasedCanvas playerBasedCanvas = playerBasedCanvases[i];
                    if (!playerBasedCanvas.GetPlayerController())
                    {
                        playerBasedCanvas.AssignPlayerController(playerController);
                    }
                }
            }
        }
        else
        {
            throw new System.Exception(nameof(PlayerBasedUI) + " PlayerController has already been assigned!");
        }
    }

    private void OnRewiredPlayerAssigned(Rewired.Player player)
    {
        this.player = player;
    }

    private void OnGameplayCameraCreated(PlayerController playerController, GameplayCamera gameplayCamera)
    {
        // Unsubscribes first so the handler runs only for the first camera created.
        playerController.onGameplayCameraCreated -= OnGameplayCameraCreated;
        SetCamera(gameplayCamera);
    }

    public PlayerController GetPlayerController()
    {
        return playerController;
    }

    public PlayerEventSystem GetPlayerEventSystem()
    {
        return this.playerEventSystem;
    }

    /// <summary>
    /// Replaces the event system taken from the input manager in AssignPlayerController.
    /// </summary>
    public void SetPlayerEventSystem(PlayerEventSystem playerEventSystem)
    {
        this.playerEventSystem = playerEventSystem;
    }

    /// <summary>
    /// Reads through the controller's input manager on each call; returns null when the controller
    /// or its input manager is missing.
    /// </summary>
    public Rewired.Player GetRewiredPlayer()
    {
        Rewired.Player player = null;
        if (playerController && playerController.GetPlayerControllerInputManager())
        {
            player = playerController.GetPlayerControllerInputManager().GetRewiredPlayer();
        }
        return player;
    }

    /// <summary>
    /// Accessors return the serialized references, which are null if left unassigned in the prefab.
    /// </summary>
    public UIPlayerBasedMissionCanvas GetUIMissionCanvas()
    {
        return missionCanvas;
    }

    public UIPlayerBasedEffectsCanvas GetUIEffectsCanvas()
    {
        return effectsCanvas;
    }

    public UIPlayerBasedGameplayCanvas GetUIGameplayCanvas()
    {
        return gameplayCanvas;
    }

    public UIPlayerBasedJobCanvas GetUIJobCanvas()
    {
        return jobCanvas;
    }

    public UIPlayerBasedMapCanvas GetMapCanvas()
    {
        return mapCanvas;
    }

    public UIPlayerBasedDeveloperCanvas GetUIDeveloperCanvas()
    {
        return developerCanvas;
    }

    public UIPlayerBasedGamemodeCanvas GetUIGamemodeCanvas()
    {
        return gamemodeCanvas;
    }

    public UIPlayerBasedPromptCanvas GetUIPromptCanvas()
    {
        return promptCanvas;
    }

    public UIPlayerBasedArcadeMachineCanvas GetArcadeMachineCanvas()
    {
        return arcadeMachineCanvas;
    }

}
