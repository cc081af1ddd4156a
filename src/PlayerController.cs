/*
 * Keeps one player's networked state in a game session: their character, free camera, local
 * gameplay and minimap cameras, on-screen UI, save data, camera focus and respawn setup. Work is
 * split by role. The server spawns and destroys networked objects and sends RPCs carrying network
 * IDs. The owning client resolves those IDs with coroutines that wait until the object exists,
 * then builds its local cameras and UI. Saves flow from SetLocalPlayerid on the server, to the
 * owner loading and sending persistent data, back to the server, which confirms to everyone.
 * Several handlers drop out-of-order messages by comparing a rising counter or timestep.
 */
using HawkNetworking;
using ModWobblyLife;
using Steamworks;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// These components are forced onto the object, so the GetComponent calls in Awake always find
/// them. The interactor, employment and pet components are not listed and may be null, which is why
/// later code null-checks controllerInteractor and controllerPet.
/// </summary>
[RequireComponent(typeof(PlayerControllerInputManager))]
[RequireComponent(typeof(PlayerControllerUnlocker))]
[RequireComponent(typeof(PlayerControllerInputHint))]
[RequireComponent(typeof(PlayerControllerUI))]
[RequireComponent(typeof(PlayerControllerSettings))]
[DisallowMultipleComponent()]
public class PlayerController : HawkNetworkBehaviour
{
    /// <summary>
    /// RPC handles returned by RegisterRPC in RegisterRPCs. They must be assigned before any
    /// SendRPC uses them, so no RPC can be sent from Awake. Names starting RPC_SERVER are handled
    /// on the server and names starting RPC_CLIENT on clients.
    /// </summary>
    private byte RPC_SERVER_RESPAWN_PLAYER_CHARACTER,
        RPC_CLIENT_FOCUS_CAMERA,
        RPC_CLIENT_NAME_UPDATE,
        RPC_CLIENT_GAME_STATE_READY,
        RPC_CLIENT_UPDATE_PLAYER_TRANSFORM,
        RPC_SERVER_ON_FREE_CAM_SELECT,
        RPC_SERVER_SEND_PERSISTENT_DATA,
        RPC_CLIENT_PLAYER_CHARACTER_SPAWNED,
        RPC_CLIENT_ON_FREE_CAM_SELECT,
        RPC_CLIENT_REQUEST_LOAD_SAVE,
        RPC_CLIENT_ON_SERVER_PERSISTENT_DATA_LOADED,
        RPC_SERVER_SET_ALLOWED_PLAYER_CHARACTER,
        RPC_CLIENT_SET_RESPAWN_SYSTEM,
        RPC_CLIENT_SET_LOCAL_PLAYER_ID,
        RPC_CLIENT_SET_CAMERA_SHAKE,
        RPC_CLIENT_UPDATE_OWNER_CLOTHES;
    /// <summary>
    /// Character spawned when no prefab is passed to ServerSpawnPlayerCharacter. If left empty in
    /// the inspector, Awake fills it from PersistentContentManager's default.
    /// </summary>
    [SerializeField] private PlayerCharacter playerCharacterPrefab;

    /// <summary>
    /// Server-side events: spawned fires once a new character is set up, and died fires from
    /// OnServerPlayerDied.
    /// </summary>
    public System.Action<PlayerController, PlayerCharacter> onServerPlayerSpawned, onServerPlayerDied;
    public System.Action<PlayerController, SavePlayerPersistentData> onServerPersistentDataLoaded;
    /// <summary>
    /// Raised on the owner when local save data is read, and on the server when the owner's data
    /// arrives.
    /// </summary>
    public System.Action<SavePlayerPersistentData> onPersistentDataLoaded;
    public System.Action<SavePlayerSettingsData> onSettingsDataLoaded;
    public System.Action<PlayerBasedUI> onPlayerBasedUIAssigned;
    public System.Action<PlayerController, GameplayCamera> onGameplayCameraCreated;
    /// <summary>
    /// Subscribed in Awake to OnGameplayCameraLocalIDChanged, so each assignment of a local id also
    /// updates the gameplay camera.
    /// </summary>
    public System.Action<PlayerController, int> onLocalPlayeridAssigned;
    public System.Action<PlayerController, PlayerCharacter> onServerPlayerDestroyed, onPlayerSpawned;
    public System.Action<PlayerController, bool> onPlayerSleepingChanged, onPlayerIsInBedChanged;
    public System.Action<PlayerController, int> onLocalPlayerSaveSelectedSlotChanged;

    protected PlayerControllerInteractor controllerInteractor;
    protected PlayerControllerInputManager controllerInputManager;
    protected PlayerControllerUnlocker controllerUnlocker;
    protected PlayerControllerEmployment controllerEmployment;
    protected PlayerControllerInputHint controllerInputHint;
    protected PlayerControllerPet controllerPet;
    protected PlayerControllerUI controllerUI;
    protected PlayerControllerSettings controllerSettings;
    /// <summary>
    /// Handles of pending "wait for network object" coroutines. Each handler stops the previous one
    /// before starting a new wait, so only the most recently sent ID is resolved and an older,
    /// slower lookup cannot overwrite it.
    /// </summary>
    private Coroutine attemptSetPlayerTransformCoroutine, attemptFocusCameraTargetCoroutine, attemptFindFreeCameraCoroutine, attemptFindPlayerCharacterCoroutine;

    protected PlayerCharacter playerCharacter;
    protected Transform playerTransform;
    protected FreeCamera freeCamera;
    /// <summary>
    /// True between the server asking for a free camera prefab and its spawn callback. It stops a
    /// second request from spawning a duplicate while the first is in flight.
    /// </summary>
    bool bFreeCameraCreation;
    protected PlayerBasedUI playerBasedUI;
    protected GameplayCamera gameplayCamera;
    /// <summary>
    /// Set once the owner has asked for a gameplay camera. It is never cleared, so the camera is
    /// requested at most once per controller.
    /// </summary>
    protected bool bRequestedCameraCreation;
    /// <summary>
    /// On the owner this comes from the local save. On a dedicated server or for a remote client it
    /// is replaced by the bytes the owner sends. On a host it is the same object the owner side
    /// loaded.
    /// </summary>
    protected SavePlayerPersistentData playerPersistentData;

    protected SavePlayerSettingsData playerSettingsData;

    /// <summary>
    /// Set only on clients, by ClientGameStateReady. GetGameState reads the singleton, not this
    /// field.
    /// </summary>
    protected BaseGameState gameState;
    protected RespawnSystem respawnSystem;
    /// <summary>
    /// Server-only stack of respawn systems in the order added. The last entry becomes the active
    /// respawnSystem when the active one is removed.
    /// </summary>
    private List<RespawnSystem> serverRespawnSystems = new List<RespawnSystem>();

    protected string playerName;
    protected bool bAllowedSavedClothes = true;
    /// <summary>
    /// Gates ServerLoadClothesOnActivePlayer. The server sets it when the owner's data arrives, and
    /// a non-host owner sets it as soon as it reads its own save.
    /// </summary>
    protected bool bHasRecievedSave = false;
    protected bool bAllowedPlayerCharacter = true;

    protected bool bAllowedToRespawn = true;

    //Local id for splitescreen ids
    protected int localPlayerid;

    /// <summary>
    /// One level of focus history. SetOwnerCameraFocusPrevious returns to previousCameraFocus, for
    /// example when the free camera is destroyed.
    /// </summary>
    protected CameraFocus currentCameraFocus, previousCameraFocus;
    /// <summary>
    /// Highest focus counter accepted on the owner. It pairs with serverChangeCameraSendID on the
    /// server.
    /// </summary>
    private uint clientCameraFocusID;

    protected MinimapIcon minimapIcon;
    protected MinimapIcon waypointIcon;
    protected Sprite defaultMinimapIcon;
    /// <summary>
    /// Shared info object shown by the player's minimap icon. OnPlayerNameUpdated changes its title
    /// in place.
    /// </summary>
    protected MinimapIconMapInfo iconMapInfo = new MinimapIconMapInfo();
    protected MinimapCamera minimapCamera;
    /// <summary>
    /// Guards against requesting a second minimap camera while the first request is pending.
    /// </summary>
    bool bRequestedMinimapCameraCreation;
    /// <summary>
    /// Decided once in Awake by whether a MinimapIconRenderer exists in the scene at that moment.
    /// </summary>
    protected bool bMinimapSupported;

    protected int playerSaveSelectedSlot;

    /// <summary>
    /// Objects currently blocking respawn. Respawning is allowed again only when the list empties.
    /// </summary>
    private List<object> allowRespawningHandles = new List<object>();


    private ModPlayerController modController;

    /// <summary>
    /// Timestep of the newest name update applied. Older updates are ignored.
    /// </summary>
    private ulong lastNameTimestamp;

    /// <summary>
    /// Timestep of the newest respawn system assignment applied on a client. Assignments that are
    /// older or equal are ignored.
    /// </summary>
    private ulong setRespawnSystemTimestep;
    /// <summary>
    /// Incremented before each focus RPC, so the first message carries 1. That is above the owner's
    /// starting clientCameraFocusID of 0 and so is accepted.
    /// </summary>
    private uint serverChangeCameraSendID;
    protected override void Awake()
    {
        base.Awake();

        // Implicit Unity object-to-bool conversion: true only if a MinimapIconRenderer is present
        // when this controller wakes.
        bMinimapSupported = FindObjectOfType<MinimapIconRenderer>();

        if (!playerCharacterPrefab)
        {
            playerCharacterPrefab = UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerCharacterPrefab();
        }

        controllerInteractor = GetComponent<PlayerControllerInteractor>();
        controllerInputManager = GetComponent<PlayerControllerInputManager>();
        controllerUnlocker = GetComponent<PlayerControllerUnlocker>();
        controllerEmployment = GetComponent<PlayerControllerEmployment>();
        controllerInputHint = GetComponent<PlayerControllerInputHint>();
        controllerPet = GetComponent<PlayerControllerPet>();
        controllerUI = GetComponent<PlayerControllerUI>();
        controllerSettings = GetComponent<PlayerControllerSettings>();

        minimapIcon = GetComponent<MinimapIcon>();
        // Sets up this player's own minimap icon. Its starting sprite is kept as
        // defaultMinimapIcon so ResetMinimapIcon and SetDefaultMinimapIcon can restore it later.
        if (minimapIcon)
        {
            minimapIcon.SetOrderid(-1);
            iconMapInfo.SetDescription("A Wobbly");
            minimapIcon.SetOverrideInfoData(iconMapInfo);
            defaultMinimapIcon = minimapIcon.GetIconSprite();
            minimapIcon.SetAlwaysDirty(true);
        }

        // Ensures that whenever a local id is assigned, an existing gameplay camera gets it too.
        // OnGameplayCameraCreated covers a camera that is created later.
        onLocalPlayeridAssigned += OnGameplayCameraLocalIDChanged;
    }

    /// <summary>
    /// Runs once the network object is live. It subscribes to ownership changes, which create or
    /// destroy the local cameras and UI. On the server it takes the player name from the owning
    /// connection. Assign registers this controller with GameInstance; OnDestroy undoes that with
    /// Unassign.
    /// </summary>
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        networkObject.ownershipChanged.AddCallback(OnOwnershipChanged);

        if (networkObject.IsServer())
        {
            SetServerPlayerName(networkObject.GetOwner().Name);
        }

        UnitySingleton<GameInstance>.Instance.Assign(this);
    }

    /// <summary>
    /// Binds each RPC handler to its handle field. Those fields stay unusable until this has run.
    /// </summary>
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_SERVER_RESPAWN_PLAYER_CHARACTER = networkObject.RegisterRPC(ServerRespawnPlayerCharacter);
        RPC_CLIENT_FOCUS_CAMERA = networkObject.RegisterRPC(ClientFocusCamera);
        RPC_CLIENT_NAME_UPDATE = networkObject.RegisterRPC(ClientUpdateName);
        RPC_CLIENT_GAME_STATE_READY = networkObject.RegisterRPC(ClientGameStateReady);
        RPC_CLIENT_UPDATE_PLAYER_TRANSFORM = networkObject.RegisterRPC(ClientUpdatePlayerTransform);
        RPC_SERVER_ON_FREE_CAM_SELECT = networkObject.RegisterRPC(ServerOnFreeCamSelect);
        RPC_SERVER_SEND_PERSISTENT_DATA = networkObject.RegisterRPC(ServerSendPersistentData);
        RPC_CLIENT_PLAYER_CHARACTER_SPAWNED = networkObject.RegisterRPC(ClientPlayerCharacterSpawned);
        RPC_CLIENT_ON_FREE_CAM_SELECT = networkObject.RegisterRPC(ClientOnFreeCamSelect);
        RPC_CLIENT_REQUEST_LOAD_SAVE = networkObject.RegisterRPC(ClientRequestLoadSave);
        RPC_CLIENT_ON_SERVER_PERSISTENT_DATA_LOADED = networkObject.RegisterRPC(ClientOnServerPersistentDataLoaded);
        RPC_SERVER_SET_ALLOWED_PLAYER_CHARACTER = networkObject.RegisterRPC(ServerSetAllowedPlayerCharacter);
        RPC_CLIENT_SET_RESPAWN_SYSTEM = networkObject.RegisterRPC(ClientSetRespawnSystem);
        RPC_CLIENT_SET_LOCAL_PLAYER_ID = networkObject.RegisterRPC(ClientSetLocalPlayerID);
        RPC_CLIENT_SET_CAMERA_SHAKE = networkObject.RegisterRPC(ClientSetCameraShake);
        RPC_CLIENT_UPDATE_OWNER_CLOTHES = networkObject.RegisterRPC(ClientUpdateOwnerClothes);
    }

    protected virtual void Update()
    {

    }

    protected virtual void FixedUpdate()
    {

    }

    /// <summary>
    /// Runs on the owning client when the server asks for a save load. It reads the save slot
    /// chosen for this local player index and announces it. It then applies persistent data, which
    /// also forwards that data to the server, and then settings. A slot with no data skips that
    /// step, and nothing is sent to the server.
    /// </summary>
    protected virtual void LoadSaveData(int localPlayerid)
    {
        playerSaveSelectedSlot = LocalPlayerManager.GetPlayerSelectedSlot(localPlayerid);
        onLocalPlayerSaveSelectedSlotChanged?.Invoke(this, playerSaveSelectedSlot);
        var saveData = SaveGameManager.Instance.GetPlayerPersistentData(playerSaveSelectedSlot);
        if (saveData != null)
        {
            OnLoadedSaveData(saveData);
        }

        var settingsData = SaveGameManager.Instance.GetPlayerSettingsData(playerSaveSelectedSlot);
        if (settingsData != null)
        {
            OnLoadedSaveSettingsData(settingsData);
        }
    }

    private void OnLoadedSaveSettingsData(SavePlayerSettingsData playerSettingsData)
    {
        this.playerSettingsData = playerSettingsData;
        onSettingsDataLoaded?.Invoke(playerSettingsData);
    }

    /// <summary>
    /// Stores the loaded data and pushes it to the server. ClientSendPersistentData returns early
    /// unless this side owns the object. A non-host owner marks the save as received at once. On a
    /// host, the flag is set when the send loops back to ServerSendPersistentData.
    /// </summary>
    private void OnLoadedSaveData(SavePlayerPersistentData playerPersistentData)
    {
        this.playerPersistentData = playerPersistentData;

        ClientSendPersistentData(playerPersistentData);

        if (!networkObject.IsServer() && networkObject.IsOwner())
        {
            bHasRecievedSave = true;
        }

        onPersistentDataLoaded?.Invoke(playerPersistentData);
    }

    /// <summary>
    /// Applies saved clothes to the current character only on the server, when data, character,
    /// permission and a received save are all present. It is called both after a spawn and after
    /// save data arrives, so whichever of the two happens last applies the clothes.
    /// </summary>
    protected virtual void ServerLoadClothesOnActivePlayer()
    {
        if (playerPersistentData == null || playerCharacter == null || networkObject == null || !networkObject.IsServer() || !IsAllowedSavedClothes() || !HasRecievedSave())
        {
            return;
        }

        CharacterCustomize customize = playerCharacter.GetPlayerCharacterCustomize();
        if (customize)
        {
            customize.SetClothesData(playerPersistentData.CurrentClothes);
        }
    }

    /// <summary>
    /// Server entry point for creating this player's character. On a client, or when characters are
    /// disallowed, onSpawned still fires with null, so callers always get exactly one callback.
    /// </summary>
    public void ServerSpawnPlayerCharacter(PlayerCharacter playerCharacterPrefab, System.Action<PlayerCharacter> onSpawned = null, Vector3? position = null, Quaternion? rotation = null, bool bOwnerFocus = true)
    {
        if (!playerCharacterPrefab)
        {
            playerCharacterPrefab = this.playerCharacterPrefab;
        }

        if (!networkObject.IsServer() || !IsAllowedPlayerCharacter())
        {
            onSpawned?.Invoke(null);
            return;
        }

        //Reset player character
        if (playerCharacter)
        {
            if (controllerInteractor && controllerInteractor.HasEnteredAction())
            {
                controllerInteractor.ForceRequestExit();
            }

            playerCharacter.gameObject.SetActive(false);
            ServerDestoryPlayerCharacter();
        }

        // The new character is created with this controller's owner as its network owner. The
        // callback below runs once the instance exists.
        HawkNetworkManager.DefaultInstance.InstantiateNetworkPrefab(playerCharacterPrefab.gameObject, x =>
        {
            playerCharacter = x as PlayerCharacter;
            if (playerCharacter)
            {
                if (position != null)
                {
                    playerCharacter.SetPlayerPosition((Vector3)position);
                }
                if (rotation != null)
                {
                    playerCharacter.SetPlayerRotation((Quaternion)rotation);
                }

                // On the server this also sends the character's network ID to clients through
                // ServerInformPlayerTransform.
                SetPlayerTransform(playerCharacter.GetPlayerTransform());

                WorldDynamicObject dynamicObject = playerCharacter.GetComponent<WorldDynamicObject>();
                if (dynamicObject)
                {
                    dynamicObject.SetAllowedSceneChanged(false);
                }

                onServerPlayerSpawned?.Invoke(this, playerCharacter);
                OnServerPlayerSpawned(playerCharacter);

                //Destroy freecam if exists
                if (freeCamera)
                {
                    // A live free camera would keep input and focus away from the new body, so it
                    // is removed. That restores the previous focus before the new one is set
                    // below.
                    ServerDestoryFreeCamera();
                }

                if (bOwnerFocus)
                {
                    //Focus player on character
                    CameraFocus cameraFocus = playerCharacter.GetCameraFocus();
                    SetOwnerCameraFocus(cameraFocus);
                }

                //Assign the net recievers
                playerCharacter.AssignPlayerController(this);
                // Clients resolve this ID in ClientPlayerCharacterSpawned to hook up names, sleep
                // events and the minimap.
                networkObject.SendRPC(RPC_CLIENT_PLAYER_CHARACTER_SPAWNED, true, RPCRecievers.Others | RPCRecievers.Me, playerCharacter.networkObject.GetNetworkID());

                ServerLoadClothesOnActivePlayer();
            }

            // Fires even if the spawned object is not a PlayerCharacter, passing null in that
            // case.
            onSpawned?.Invoke(playerCharacter);

        }, null, null, networkObject.GetOwner(), false);
    }

    public void ServerSpawnPlayerCharacter(System.Action<PlayerCharacter> onSpawned = null, Vector3? position = null, Quaternion? rotation = null, bool bOwnerFocus = true)
    {
        ServerSpawnPlayerCharacter(playerCharacterPrefab, onSpawned, position, rotation, bOwnerFocus);

    }

    /// <summary>
    /// Server-only removal of the current character. The field is cleared before vanish, kill and
    /// the destroyed event run, so handlers that call GetPlayerCharacter see null and repeat calls
    /// return early. If the character has no network object, nothing changes, including the field.
    /// </summary>
    public void ServerDestoryPlayerCharacter(bool bInvokeKillEvent = false,  bool bVanish = false)
    {
        if (!playerCharacter || !networkObject.IsServer())
        {
            return;
        }

        if (playerCharacter.networkObject != null)
        {
            PlayerCharacter playerCharacter = this.playerCharacter;
            this.playerCharacter = null;
            if (bVanish)
            {
                VanishComponent.Vanish(playerCharacter.gameObject);
            }
            if (bInvokeKillEvent)
            {
                playerCharacter.Kill(0f);
            }
            onServerPlayerDestroyed?.Invoke(this, playerCharacter);
            playerCharacter.networkObject.Destroy();
        }
    }

    /// <summary>
    /// Server-only. It returns if a free camera already exists or one is being created. The camera
    /// starts at the player's current pose when a player transform is known, and at the prefab
    /// default otherwise.
    /// </summary>
    public void ServerSpawnFreeCamera()
    {
        if (!networkObject.IsServer() || freeCamera)
        {
            return;
        }

        if (bFreeCameraCreation)
        {
            return;
        }
        bFreeCameraCreation = true;
        if (playerTransform)
        {
            NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Camera/FreeCamera.prefab", x =>
            {
                FreeCamera freeCamera = x as FreeCamera;
                OnServerSpawnFreeCamera(freeCamera);

            }, playerTransform.position, playerTransform.rotation, networkObject.GetOwner(), true, false, false, true);
        }
        else
        {
            NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Camera/FreeCamera.prefab", x =>
            {
                FreeCamera freeCamera = x as FreeCamera;
                OnServerSpawnFreeCamera(freeCamera);

            }, null, null, networkObject.GetOwner(), true, false, false, true);
        }
    }

    /// <summary>
    /// Completes a free camera spawn. It clears the pending flag, tells the owner the camera's ID
    /// (enable = true), stops player-body input and moves camera focus to the free camera, pushing
    /// the old focus into previousCameraFocus.
    /// </summary>
    private void OnServerSpawnFreeCamera(FreeCamera freeCamera)
    {
        bFreeCameraCreation = false;
        this.freeCamera = freeCamera;

        freeCamera.AssignPlayerController(this);

        networkObject.SendRPC(RPC_CLIENT_ON_FREE_CAM_SELECT, RPCRecievers.Me, true, freeCamera.networkObject.GetNetworkID());

        if (controllerInputManager)
        {
            controllerInputManager.DisablePlayerTransformInput(freeCamera);
        }

        CameraFocus cameraFocus = freeCamera.GetComponent<CameraFocus>();
        if (cameraFocus)
        {
            SetOwnerCameraFocus(cameraFocus);
        }
    }

    /// <summary>
    /// Server-only teardown of the free camera. The owner is told with enable = false, and the 0 ID
    /// is never read because the client reads an ID only when enabling.
    /// </summary>
    public void ServerDestoryFreeCamera()
    {
        if (!freeCamera || !networkObject.IsServer())
        {
            return;
        }

        freeCamera.networkObject.Destroy();
        networkObject.SendRPC(RPC_CLIENT_ON_FREE_CAM_SELECT, RPCRecievers.Me, false, 0u);

        if (controllerInputManager)
        {
            controllerInputManager.EnablePlayerTransformInput(freeCamera);
        }

        // Cleared before restoring focus. Otherwise SetOwnerCameraFocus would see a free camera
        // whose focus differs and send another free-cam toggle.
        freeCamera = null;
        SetOwnerCameraFocusPrevious();
    }

    /// <summary>
    /// Unregisters from GameInstance. On the server it also destroys the networked character and
    /// free camera. On any machine it destroys the local cameras and UI this controller created.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.Unassign(this);
        }

        if (networkObject != null && networkObject.IsServer())
        {
            ServerDestoryPlayerCharacter();
            ServerDestoryFreeCamera();
        }

        if (gameplayCamera)
        {
            Destroy(gameplayCamera.gameObject);
            gameplayCamera = null;
        }

        if (playerBasedUI)
        {
            Destroy(playerBasedUI.gameObject);
        }

        if (minimapCamera)
        {
            Destroy(minimapCamera.gameObject);
        }
    }

    /// <summary>
    /// Connects the minimap UI to the minimap camera's render texture. The UI and camera are
    /// created asynchronously in either order, so both creation callbacks call this. It acts only
    /// once both exist.
    /// </summary>
    private void UpdateMinimapRenderTexture(PlayerBasedUI playerBasedUI, MinimapCamera minimapCamera)
    {
        if (!minimapCamera || !playerBasedUI)
        {
            return;
        }

        UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
        if (gameplayCanvas)
        {
            UIPlayerBasedGameplayGameCanvas gameCanvas = gameplayCanvas.GetGameCanvas();
            if (gameCanvas)
            {
                UIGameplayMinimap minimap = gameCanvas.GetMinimap();
                if (minimap)
                {
                    minimap.SetRenderTexture(minimapCamera.GetRenderTexture());
                }
            }
        }
    }

    /// <summary>
    /// Rotates the minimap's north marker by the given angle. It does nothing if any level of the
    /// UI chain is missing.
    /// </summary>
    public void UpdateMinimapNorthAngle(float angle)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = gameplayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    UIGameplayMinimap minimap = gameCanvas.GetMinimap();
                    if (minimap)
                    {
                        minimap.SetNorthAnchorZRotation(angle);
                    }
                }
            }
        }
    }

    protected virtual void OnGameStateReady(BaseGameState baseGameState)
    {

    }

    /// <summary>
    /// Runs only for the owned character. It points the minimap camera at the new body when that
    /// camera already exists; OnMinimapCameraCreated covers the opposite order.
    /// </summary>
    protected virtual void OnMyPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
        if (minimapCamera && playerCharacter)
        {
            minimapCamera.SetTargetTransform(playerCharacter.GetPlayerTransform());
        }
    }

    protected virtual void OnPlayerInBedChanged(bool bIsInBed)
    {
        onPlayerIsInBedChanged?.Invoke(this, bIsInBed);
    }

    /// <summary>
    /// On the owner it plays the sleep or wake screen effect. On the server, when the player falls
    /// asleep, the active pet is sent to bed. The house comes from the BuyableHouseProp of the
    /// entered action and stays null if there is none. Waking does not call the pet here.
    /// </summary>
    protected virtual void OnPlayerSleepingChanged(bool bIsSleeping)
    {
        onPlayerSleepingChanged?.Invoke(this, bIsSleeping);

        if (IsLocal())
        {
            PlayerBasedUI playerBasedUI = GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedEffectsCanvas effectsCanvas = playerBasedUI.GetUIEffectsCanvas();
                if (effectsCanvas)
                {
                    UIPlayerBasedEffectsSleep sleepEffect = effectsCanvas.GetSleepEffect();
                    if (sleepEffect)
                    {
                        if (bIsSleeping)
                        {
                            sleepEffect.Sleep();
                        }
                        else
                        {
                            sleepEffect.WakeUp();
                        }
                    }
                }
            }
        }
        if (networkObject != null && networkObject.IsServer())
        {
            if(bIsSleeping)
            {
                BuyableHouse house = null;
                if (controllerInteractor)
                {
                    IActionEnterExitInteract enteredAction = controllerInteractor.GetEnteredAction();
                    if (enteredAction != null)
                    {
                        GameObject gameObject = enteredAction.GetGameObject();
                        if (gameObject)
                        {
                            BuyableHouseProp houseProp = gameObject.GetComponent<BuyableHouseProp>();
                            if(houseProp)
                            {
                                house = houseProp.GetHouse();
                            }
                        }    
                    }
                }

                if (controllerPet)
                {
                    controllerPet.SetActivePetInBed(house, true);
                }
            }
        }
    }

    protected virtual void OnPlayerNameUpdated(string playerName)
    {
        if (playerCharacter)
        {
            playerCharacter.SetPlayerName(playerName);
        }

        if (minimapIcon)
        {
            iconMapInfo.SetTitle(playerName);
        }
    }

    /// <summary>
    /// Server reaction to the owner's save data. It marks the save as received and then tries to
    /// apply clothes, which succeeds only if a character already exists.
    /// </summary>
    protected virtual void OnServerLoadedSaveData(SavePlayerPersistentData playerPersistentData)
    {
        if (playerPersistentData == null || networkObject == null)
        {
            return;
        }
        Debug.Log("Save data loaded for player " + GetPlayerName());

        bHasRecievedSave = true;

        ServerLoadClothesOnActivePlayer();
    }

    public void OnServerPlayerDied(PlayerCharacter playerCharacter)
    {
        onServerPlayerDied?.Invoke(this, playerCharacter);
    }

    public void OnServerPlayerSpawned(PlayerCharacter playerCharacter)
    {
    }

    /// <summary>
    /// Stores the owner's new gameplay camera and re-applies the current focus, which may have been
    /// set before the camera existed. It then pushes the local id so the camera's viewport matches
    /// this player's index.
    /// </summary>
    private void OnGameplayCameraCreated(GameplayCamera gameplayCamera)
    {
        this.gameplayCamera = gameplayCamera;
        gameplayCamera.AssignPlayerController(this);
        SetOwnerCameraFocus(currentCameraFocus);
        onGameplayCameraCreated?.Invoke(this, gameplayCamera);

        //Refresh viewport
        OnGameplayCameraLocalIDChanged(this, localPlayerid);

    }

    private void OnGameplayCameraLocalIDChanged(PlayerController playerController, int localPlayerid)
    {
        if (gameplayCamera)
        {
            gameplayCamera.SetLocalPlayerid(localPlayerid);
        }
    }

    protected virtual void OnPlayerTransformChanged(Transform playerTransform)
    {

    }

    /// <summary>
    /// Server respawn logic, run only when respawn is allowed. An existing character goes through
    /// the gamemode's respawn with the chosen option. If there is no character, a fresh spawn is
    /// done instead. Without a gamemode nothing happens.
    /// </summary>
    protected virtual void OnServerRespawnPlayerCharacter(int respawnSystemOption)
    {
        if (!IsAllowedToRespawn())
        {
            return;
        }

        BaseGamemode gamemode = UnitySingleton<GameInstance>.Instance.GetGamemode();
        if (gamemode)
        {
            if (GetPlayerCharacter())
            {
                gamemode.RespawnPlayerCharacter(this, respawnSystemOption);
            }
            else
            {
                gamemode.SpawnPlayerCharacter(this, null, true);
            }
        }
    }

    /// <summary>
    /// Builds or removes the owner-only local objects. Gaining ownership creates the UI, requests a
    /// gameplay camera once and requests a minimap camera. Losing ownership destroys any cameras
    /// present.
    /// </summary>
    protected virtual void OnOwnershipChanged(bool bIsOwner)
    {
        UpdateOwnerPlayerBasedUI();
        //We own the client, meaning we should start requesting ourselves back to exixt
        if (bIsOwner)
        {
            if (!bRequestedCameraCreation)
            {
                bRequestedCameraCreation = true;
                GameplayCamera.CreateGameplayCamera(OnGameplayCameraCreated);
            }

            //Need to call this again incase minimap renderer is online later than the playercontroller
            if (!minimapCamera && bMinimapSupported && !bRequestedMinimapCameraCreation)
            {
                bRequestedMinimapCameraCreation = true;
                MinimapCamera.CreateMinimapCamera(this, OnMinimapCameraCreated);
            }
        }
        else
        {
            if (gameplayCamera)
            {
                Destroy(gameplayCamera.gameObject);
            }

            if (minimapCamera)
            {
                Destroy(minimapCamera.gameObject);
            }
        }
    }


    /// <summary>
    /// Stores the owner's minimap camera, points it at the current character if there is one, and
    /// links its texture to the UI if the UI exists.
    /// </summary>
    private void OnMinimapCameraCreated(MinimapCamera minimapCamera)
    {
        this.minimapCamera = minimapCamera;
        if (playerCharacter)
        {
            minimapCamera.SetTargetTransform(playerCharacter.GetPlayerTransform());
        }

        UpdateMinimapRenderTexture(playerBasedUI, minimapCamera);
    }

    /// <summary>
    /// Client-side setup for a resolved character. It pushes the name and subscribes to sleep and
    /// bed events, then replays the current sleep and bed states so UI and listeners start in sync.
    /// Only the owner continues to OnMyPlayerCharacterSpawned.
    /// </summary>
    protected virtual void OnClientPlayerCharacterSpawned(PlayerCharacter playerCharacter)
    {
        this.playerCharacter = playerCharacter;

        if (playerCharacter)
        {
            playerCharacter.SetPlayerName(GetPlayerName());

            playerCharacter.onPlayerSleepingChanged += OnPlayerSleepingChanged;
            playerCharacter.onPlayerInBedChanged += OnPlayerInBedChanged;

            OnPlayerInBedChanged(playerCharacter.IsInBed());
            OnPlayerSleepingChanged(playerCharacter.IsSleeping());

            playerCharacter.AssignPlayerController(this);
        }

        if (playerCharacter.networkObject.IsOwner())
        {
            OnMyPlayerCharacterSpawned(playerCharacter);
        }

        if (minimapIcon)
        {
            minimapIcon.SetIconTransform(playerCharacter.GetPlayerTransform());
        }

        onPlayerSpawned?.Invoke(this, playerCharacter);
    }

    /// <summary>
    /// Owner-side free camera start: links the camera back to this controller, routes input away
    /// from the player body and hides the gameplay, job and gamemode canvases.
    /// </summary>
    protected virtual void OnClientFreeCamSpawned(FreeCamera freeCamera)
    {
        if (freeCamera == null)
        {
            return;
        }

        CameraFocus cameraFocus = freeCamera.GetComponent<CameraFocus>();

        freeCamera.AssignPlayerController(this);

        if (controllerInputManager)
        {
            controllerInputManager.DisablePlayerTransformInput(freeCamera);
        }
        SetAllUIVisible(false);
    }

    /// <summary>
    /// Reverses OnClientFreeCamSpawned. ClientOnFreeCamSelect calls it before clearing freeCamera,
    /// so the input manager still receives the old camera.
    /// </summary>
    protected virtual void OnClientFreeCamDestroyed()
    {
        if (controllerInputManager)
        {
            controllerInputManager.EnablePlayerTransformInput(freeCamera);
        }

        SetAllUIVisible(true);
    }

    protected virtual void OnClientOnServerPersistentDataLoaded()
    {

    }

    /// <summary>
    /// Owner only: creates the player UI asynchronously if it is missing. A non-owner destroys any
    /// UI it holds. Subclasses can opt out through IsAllowedPlayerBasedUI.
    /// </summary>
    private void UpdateOwnerPlayerBasedUI()
    {
        if (!IsAllowedPlayerBasedUI())
        {
            return;
        }

        if (networkObject.IsOwner())
        {
            if (!playerBasedUI)
            {
                PlayerBasedUI.CreateInstanceAsync(this, OnPlayerBasedUIAssigned);
            }
        }
        else
        {
            if (playerBasedUI)
            {
                Destroy(playerBasedUI.gameObject);
            }
        }
    }

    /// <summary>
    /// Stores the new UI, shows the minimap when supported, and links the minimap camera texture if
    /// that camera already exists.
    /// </summary>
    protected virtual void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
        onPlayerBasedUIAssigned?.Invoke(playerBasedUI);

        if (bMinimapSupported)
        {
            SetMinimapVisible(true);
        }

        UpdateMinimapRenderTexture(playerBasedUI, minimapCamera);
    }

    /// <summary>
    /// Accepted only when sent by the host. The payload is a length-prefixed serialized
    /// PlayerClothesData, which is written into the owner's save.
    /// </summary>
    private void ClientUpdateOwnerClothes(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        PlayerClothesData clothesData = reader.ReadBytesAndSize().Deserialize<PlayerClothesData>();
        ClientUpdateClothes(clothesData);
    }

    /// <summary>
    /// Plays a shake on the local gameplay camera, if there is one, using settings serialized by
    /// the server in ShakeCamera.
    /// </summary>
    private void ClientSetCameraShake(HawkNetReader reader, HawkRPCInfo info)
    {
        CameraShakeSettings cameraShakeSettings = reader.ReadBytesAndSize().Deserialize<CameraShakeSettings>();

        if (gameplayCamera)
        {
            gameplayCamera.Shake(cameraShakeSettings);
        }
    }

    /// <summary>
    /// Server asks the owner to load its save. The local id is sent as a byte, so only ids from 0
    /// to 255 arrive intact.
    /// </summary>
    public void ServerRequestLoadSave()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_REQUEST_LOAD_SAVE, RPCRecievers.Me, (byte)localPlayerid);
    }

    /// <summary>
    /// Runs on the owner or the server. With the default option of -1, an active respawn system
    /// first tries to handle respawning locally, and if it reports success nothing is sent. Any
    /// explicit option, or no respawn system, goes straight to the server.
    /// </summary>
    public void ClientRequestRespawn(int respawnSystemOption = -1)
    {
        if (!networkObject.IsServer() && !networkObject.IsOwner())
        {
            return;
        }

        if(respawnSystemOption == -1 && respawnSystem)
        {
            if(respawnSystem.HandleRespawning(this, false))
            {
                return;
            }
        }

        networkObject.SendRPC(RPC_SERVER_RESPAWN_PLAYER_CHARACTER, RPCRecievers.Server, respawnSystemOption);
    }

    /// <summary>
    /// Sends the game state's network ID only to this controller's owner, which waits for that
    /// object in ClientGameStateReady.
    /// </summary>
    public void ServerGameStateReady(BaseGameState baseGameState)
    {
        if (!networkObject.IsServer() || !baseGameState)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_GAME_STATE_READY, networkObject.GetOwner(), baseGameState.networkObject.GetNetworkID());
    }

    public void ClientSendPersistentData()
    {
        ClientSendPersistentData(playerPersistentData);
    }

    /// <summary>
    /// Owner only. It serializes the whole persistent data and sends it to the server, whose
    /// handler updates its copy and confirms to everyone. Null data sends nothing.
    /// </summary>
    private void ClientSendPersistentData(SavePlayerPersistentData playerPersistentData)
    {
        if (networkObject == null || !networkObject.IsOwner())
        {
            return;
        }

        if (playerPersistentData != null)
        {
            networkObject.SendRPC(RPC_SERVER_SEND_PERSISTENT_DATA, RPCRecievers.Server, playerPersistentData.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Asks the server to toggle the free camera. The server spawns one if none exists and destroys
    /// it otherwise.
    /// </summary>
    public void ClientFreeCameraSelectPressed()
    {
        if (!networkObject.IsOwner() && !networkObject.IsServer())
        {
            return;
        }

        networkObject.SendRPC(RPC_SERVER_ON_FREE_CAM_SELECT, RPCRecievers.Server);
    }

    /// <summary>
    /// Server: broadcasts the network ID of the nearest networked behaviour on or above the player
    /// transform, so clients can find the same transform. The server's own copy ignores the
    /// message.
    /// </summary>
    private void ServerInformPlayerTransform()
    {
        if (!networkObject.IsServer() || !playerTransform)
        {
            return;
        }

        HawkNetworkBehaviour hawkNetworkBehaviour = playerTransform.GetComponentElseParent<HawkNetworkBehaviour>();
        if (hawkNetworkBehaviour != null)
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_PLAYER_TRANSFORM, true, RPCRecievers.Others | RPCRecievers.Me | RPCRecievers.Server, hawkNetworkBehaviour.networkObject.GetNetworkID());
        }
    }

    /// <summary>
    /// A local id above 0 marks an extra local player, who is dropped through LocalPlayerManager.
    /// Otherwise the owning connection is kicked.
    /// </summary>
    public void ServerKick()
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if (IsSplitscreenPlayer())
        {
            UnitySingleton<LocalPlayerManager>.Instance.ClientRequestLocalPlayerDropout(this);
        }
        else
        {
            WobblyNetworkManager.Instance.KickPlayer(networkObject.GetOwner());
        }
    }

    #region RPCs

    /// <summary>
    /// Drops names with an older timestep. An equal timestep is still applied: with a last value of
    /// 100, an update stamped 90 is ignored and one stamped 100 is used.
    /// </summary>
    private void ClientUpdateName(HawkNetReader reader, HawkRPCInfo info)
    {
        ulong timestamp = reader.ReadUInt64();
        if (lastNameTimestamp > timestamp)
        {
            return;
        }
        lastNameTimestamp = timestamp;
        string playerName = reader.ReadString();
        this.playerName = playerName;

        OnPlayerNameUpdated(playerName);
    }

    /// <summary>
    /// Resolves the spawned character's ID asynchronously. The field is set even if the lookup
    /// yields null, but setup runs only for a real character.
    /// </summary>
    protected virtual void ClientPlayerCharacterSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        uint playerCharacterID = reader.ReadUInt32();

        if (attemptFindPlayerCharacterCoroutine != null)
        {
            StopCoroutine(attemptFindPlayerCharacterCoroutine);
        }
        attemptFindPlayerCharacterCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PlayerCharacter>(playerCharacterID, (x) =>
        {
            playerCharacter = x;
            if (playerCharacter)
            {
                OnClientPlayerCharacterSpawned(playerCharacter);
            }
        }));
    }

    /// <summary>
    /// Server handler for the owner's save data. Senders other than the owner are ignored. When the
    /// owner is the host, the data is already in playerPersistentData and the bytes are not read.
    /// Events fire only if data exists. Every machine is then told the server finished loading,
    /// whether or not any data arrived.
    /// </summary>
    protected virtual void ServerSendPersistentData(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.GetOwner() != info.sender)
        {
            return;
        }

        if (!networkObject.GetOwner().IsHost)    //Only apply on dedicated or clients
        {
            playerPersistentData = reader.ReadBytesAndSize().Deserialize<SavePlayerPersistentData>();
        }
        if (playerPersistentData != null)
        {
            OnServerLoadedSaveData(playerPersistentData);
            onPersistentDataLoaded?.Invoke(playerPersistentData);
            onServerPersistentDataLoaded?.Invoke(this, playerPersistentData);
        }
        networkObject.SendRPC(RPC_CLIENT_ON_SERVER_PERSISTENT_DATA_LOADED, RPCRecievers.All);
    }

    /// <summary>
    /// Client-only. Waits for the object behind the ID. A PlayerCharacter also becomes the current
    /// character and supplies its player transform; any other object, such as a vehicle, uses its
    /// own transform.
    /// </summary>
    protected virtual void ClientUpdatePlayerTransform(HawkNetReader reader, HawkRPCInfo info)
    {
        //The server will have set the transform at time of spawning, no need to do it again, now we might be to late to get the transform
        if (networkObject.IsServer())
        {
            return;
        }

        uint playerTransformNetID = reader.ReadUInt32();

        if (attemptSetPlayerTransformCoroutine != null)
        {
            StopCoroutine(attemptSetPlayerTransformCoroutine);
        }
        attemptSetPlayerTransformCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(playerTransformNetID, x =>
        {
            Transform playerTransform;
            if (x is PlayerCharacter)
            {
                PlayerCharacter playerCharacter = (PlayerCharacter)x;
                this.playerCharacter = playerCharacter;
                playerTransform = playerCharacter.GetPlayerTransform();
            }
            else
            {
                playerTransform = x.transform;
            }

            SetPlayerTransform(playerTransform);
        }));
    }

    /// <summary>
    /// Owner-only, host-sent focus change. The counter rejects anything that is not newer: with the
    /// last value at 3, a message carrying 3 is dropped and one carrying 4 is applied.
    /// </summary>
    private void ClientFocusCamera(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsOwner())
        {
            return;
        }

        if (!info.sender.IsHost)
        {
            return;
        }

        uint sendCounter = reader.ReadUInt32();
        if(clientCameraFocusID >= sendCounter)
        {
            return;
        }
        clientCameraFocusID = sendCounter;

        uint networkID = reader.ReadUInt32();
        string gameObjectName = reader.ReadString();

        if (attemptFocusCameraTargetCoroutine != null)
        {
            StopCoroutine(attemptFocusCameraTargetCoroutine);
        }
        attemptFocusCameraTargetCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<HawkNetworkBehaviour>(networkID, x =>
        {
            if (x)
            {
                GameObject gameObject = x.gameObject;
                if (gameObject)
                {
                    // Prefers the object itself when its name matches. Otherwise it searches the
                    // children for a CameraFocus whose object has the sent name. If there is no
                    // match, focus is left unchanged.
                    CameraFocus cameraFocus = null;
                    //Do this in order to acquire primarly the root that can drive a camera, as we could recieve childcameras in order of name name as well.
                    if (gameObject.name == gameObjectName)
                    {
                        cameraFocus = gameObject.GetComponent<CameraFocus>();
                    }
                    else
                    {
                        cameraFocus = System.Array.Find(gameObject.GetComponentsInChildren<CameraFocus>(), (childCameraFocus) => childCameraFocus.GetGameObject().name == gameObjectName);
                    }

                    if (cameraFocus != null)
                    {
                        SetOwnerCameraFocus(cameraFocus);
                    }
                }
            }
        }));
    }

    /// <summary>
    /// Only the owner or the host may toggle this player's free camera.
    /// </summary>
    protected virtual void ServerOnFreeCamSelect(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsServer())
        {
            return;
        }

        if (info.sender != networkObject.GetOwner() && !info.sender.IsHost)
        {
            return;
        }

        if (!freeCamera)
        {
            ServerSpawnFreeCamera();
        }
        else
        {
            ServerDestoryFreeCamera();
        }
    }

    /// <summary>
    /// Owner-side free camera switch. Any pending lookup is stopped first, so an earlier enable
    /// that resolves late cannot undo a later disable.
    /// </summary>
    protected virtual void ClientOnFreeCamSelect(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!networkObject.IsOwner())
        {
            return;
        }

        bool enable = reader.ReadBoolean();

        if (attemptFindFreeCameraCoroutine != null)
        {
            StopCoroutine(attemptFindFreeCameraCoroutine);
        }

        if (enable)
        {
            uint freeCameraNetID = reader.ReadUInt32();

            attemptFindFreeCameraCoroutine = StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<FreeCamera>(freeCameraNetID, (x) =>
            {
                freeCamera = x;
                if (freeCamera)
                {
                    OnClientFreeCamSpawned(freeCamera);
                }
            }));
        }
        else
        {
            OnClientFreeCamDestroyed();
            freeCamera = null;
        }
    }

    /// <summary>
    /// Resolves the game state object, stores it and notifies subclasses. The coroutine is not
    /// tracked, so repeated messages each run their own wait.
    /// </summary>
    protected virtual void ClientGameStateReady(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<BaseGameState>(networkID, (x) =>
        {
            gameState = x;
            OnGameStateReady(gameState);

        }));
    }

    /// <summary>
    /// Only the owner or the host may trigger a respawn. The option is read only after permission
    /// checks pass.
    /// </summary>
    private void ServerRespawnPlayerCharacter(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender != networkObject.GetOwner() && !info.sender.IsHost)
        {
            return;
        }

        if (!IsAllowedToRespawn())
        {
            return;
        }


        int respawnSystemOption = reader.ReadInt32();
        OnServerRespawnPlayerCharacter(respawnSystemOption);
    }

    /// <summary>
    /// Only the host may trigger a load. The byte read here matches the (byte) cast in
    /// ServerRequestLoadSave.
    /// </summary>
    private void ClientRequestLoadSave(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender.IsHost)
        {
            int localPlayerid = reader.ReadByte();

            LoadSaveData(localPlayerid);
        }
    }

    private void ClientOnServerPersistentDataLoaded(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }
        OnClientOnServerPersistentDataLoaded();
    }

    /// <summary>
    /// Lets the owning client change the allowed flag on the server. The server then destroys or
    /// respawns the character in ClientSetAllowedPlayerCharacter_Internal.
    /// </summary>
    private void ServerSetAllowedPlayerCharacter(HawkNetReader reader, HawkRPCInfo info)
    {
        if (info.sender != networkObject.GetOwner())
        {
            return;
        }
        ClientSetAllowedPlayerCharacter_Internal(reader.ReadBoolean());
    }

    /// <summary>
    /// Client-only. The server already set its respawn system directly. The flag and timestep are
    /// always read, but the ID follows only when a system exists. A timestep not newer than the
    /// last applied one is ignored.
    /// </summary>
    private void ClientSetRespawnSystem(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        bool bRespawnSystemExists = reader.ReadBoolean();
        ulong timestep = reader.ReadUInt64();
        if(setRespawnSystemTimestep >= timestep)
        {
            return;
        }
        setRespawnSystemTimestep = timestep;

        if (bRespawnSystemExists)
        {
            uint respawnSystemID = reader.ReadUInt32();
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<RespawnSystem>(respawnSystemID, (x) =>
            {
                SetRespawnSystem(x);
            }));
        }
        else
        {
            SetRespawnSystem(null);
        }
    }

    /// <summary>
    /// The server already stored the id before sending it. On a client, SetLocalPlayerid skips the
    /// server-only branch, so this does not echo back.
    /// </summary>
    private void ClientSetLocalPlayerID(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetLocalPlayerid(reader.ReadInt32());
    }
    #endregion

    public FreeCamera GetFreeCamera()
    {
        return freeCamera;
    }

    /// <summary>
    /// Moves both the transform and its rigidbody, since setting only the transform can be undone
    /// by the physics body on its next step. Anything the player holds is released so it is not
    /// dragged along.
    /// </summary>
    public void SetPosition(Vector3 position)
    {
        Transform playerTransform = GetPlayerTransform();
        if (playerTransform)
        {
            playerTransform.position = position;

            Rigidbody rigidbody = playerTransform.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.position = position;
            }
        }

        if (playerCharacter)
        {
            PlayerBody playerBody = playerCharacter.GetPlayerBody();
            if (playerBody)
            {
                playerBody.ForceLetGoEverything();
            }
        }
    }

    /// <summary>
    /// Same approach as SetPosition, for rotation.
    /// </summary>
    public void SetRotation(Quaternion rotation)
    {
        Transform playerTransform = GetPlayerTransform();
        if (playerTransform)
        {
            playerTransform.rotation = rotation;

            Rigidbody rigidbody = playerTransform.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.rotation = rotation;
            }
        }

        if (playerCharacter)
        {
            PlayerBody playerBody = playerCharacter.GetPlayerBody();
            if (playerBody)
            {
                playerBody.ForceLetGoEverything();
            }
        }
    }

    public void SetPositionRotation(Vector3 position, Quaternion rotation)
    {
        SetPosition(position);
        SetRotation(rotation);
    }

    public PlayerControllerEmployment GetPlayerControllerEmployment()
    {
        return controllerEmployment;
    }

    public PlayerControllerUnlocker GetPlayerControllerUnlocker()
    {
        return controllerUnlocker;
    }

    /// <summary>
    /// Server-only. It stores the name and renames the GameObject using the runtime type name, for
    /// example "PlayerController_X". It then broadcasts the name stamped with the current network
    /// timestep and applies it locally.
    /// </summary>
    public void SetServerPlayerName(string playerName)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        this.playerName = playerName;
        name = GetType() + "_" + playerName;
        networkObject.SendRPC(RPC_CLIENT_NAME_UPDATE, true, RPCRecievers.Others | RPCRecievers.Me | RPCRecievers.Server, HawkNetworkManager.DefaultInstance.GetTimestep(), playerName);

        OnPlayerNameUpdated(playerName);
    }

    /// <summary>
    /// Stores the player's local index. On the server it forwards the index to the owner and starts
    /// the save-load round trip. The owner registers itself with LocalPlayerManager and completes
    /// earlier missions. Listeners, including the gameplay camera, are notified on every machine.
    /// </summary>
    public void SetLocalPlayerid(int localPlayerid)
    {
        this.localPlayerid = localPlayerid;
        if (networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_LOCAL_PLAYER_ID, RPCRecievers.Me, localPlayerid);
            ServerRequestLoadSave();
        }

        if (networkObject.IsOwner())
        {
            UnitySingleton<LocalPlayerManager>.Instance.ClientSetLocalPlayer(this);
        }

        onLocalPlayeridAssigned?.Invoke(this, localPlayerid);

        if (networkObject.IsOwner() && UnitySingleton<WorldMissionManager>.Instance)
        {
            UnitySingleton<WorldMissionManager>.Instance.CompletePreviousMissions();
        }
    }

    public void SetOwnerCameraFocusPlayer()
    {
        if (playerCharacter)
        {
            SetOwnerCameraFocus(playerCharacter.GetCameraFocus());
        }
    }

    /// <summary>
    /// Restores the saved focus. With no saved focus it logs an error and falls back to the
    /// character's focus, if one exists.
    /// </summary>
    public void SetOwnerCameraFocusPrevious()
    {
        if (previousCameraFocus)
        {
            SetOwnerCameraFocus(previousCameraFocus);
        }
        else
        {
            Debug.LogError("Something has gone wrong, this is no previous camera... setting camera to player");
            SetOwnerCameraFocusPlayer();
        }
    }

    /// <summary>
    /// Null focus is ignored. Moving focus to anything other than the free camera while one exists
    /// requests a free-cam toggle, which removes it. When bAppendPrevious is false the history is
    /// left as it was.
    /// </summary>
    public void SetOwnerCameraFocus(CameraFocus cameraFocus, bool bAppendPrevious = true)
    {
        if (cameraFocus == null)
        {
            return;
        }

        if (freeCamera && freeCamera.GetComponent<CameraFocus>() != cameraFocus)
        {
            ClientFreeCameraSelectPressed();
        }

        if (bAppendPrevious)
        {
            previousCameraFocus = currentCameraFocus;
        }

        currentCameraFocus = cameraFocus;
        // The owner applies focus directly. The server, when it is not the owner, sends a new
        // counter plus the target's network ID and object name, so the owner can find nested focus
        // objects. It sends nothing if the focus has no GameObject or network object.
        if (networkObject.IsOwner())
        {
            previousCameraFocus?.UnfocusCamera(this);
            cameraFocus.FocusCamera(this);
        }
        else if (networkObject.IsServer())
        {
            GameObject gameObject = cameraFocus.GetGameObject();
            HawkNetworkObject networkObject = cameraFocus.GetNetworkObject();

            if (!gameObject || networkObject == null)
            {
                return;
            }

            this.networkObject.SendRPC(RPC_CLIENT_FOCUS_CAMERA, RPCRecievers.Me, ++serverChangeCameraSendID, networkObject.GetNetworkID(), gameObject.name);
        }
    }

    /// <summary>
    /// Acts only on a real change. On the server, a non-null transform is also broadcast to
    /// clients.
    /// </summary>
    public virtual void SetPlayerTransform(Transform playerTransform)
    {
        if (this.playerTransform != playerTransform)
        {
            this.playerTransform = playerTransform;

            OnPlayerTransformChanged(playerTransform);

            if (playerTransform && networkObject.IsServer())
            {
                ServerInformPlayerTransform();
            }
        }
    }

    /// <summary>
    /// The owner shakes its camera directly, while the server forwards the settings to the owner.
    /// Other machines do nothing.
    /// </summary>
    public void ShakeCamera(CameraShakeSettings cameraShake)
    {
        if (IsLocal())
        {
            if (gameplayCamera)
            {
                gameplayCamera.Shake(cameraShake);
            }
        }
        else if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_CAMERA_SHAKE, RPCRecievers.Me, cameraShake.SerializeNonAlloc());
        }
    }


    /// <summary>
    /// Use this one, because it handles both client and host.
    /// </summary>
    /// <param name="bAllowedPlayerCharacter"></param>
    public void ClientSetAllowedPlayerCharacter(bool bAllowedPlayerCharacter)
    {
        // Does nothing when the value is unchanged. It applies the value locally first, and a
        // non-host owning client also sends it to the server, which applies it there.
        if (this.bAllowedPlayerCharacter == bAllowedPlayerCharacter)
        {
            return;
        }

        if (networkObject != null)
        {
            ClientSetAllowedPlayerCharacter_Internal(bAllowedPlayerCharacter);
            if (!networkObject.IsServer() && networkObject.IsOwner())//Client can also destroy objects on host now.
            {
                networkObject.SendRPC(RPC_SERVER_SET_ALLOWED_PLAYER_CHARACTER, RPCRecievers.Server, bAllowedPlayerCharacter);
            }
        }
    }

    /// <summary>
    /// Server to owner: sends new clothes, which ClientUpdateClothes writes into the save. The save
    /// is then sent back, so the server reapplies clothes from it.
    /// </summary>
    public void ServerUpdateClothes(PlayerClothesData clothesData)
    {
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_UPDATE_OWNER_CLOTHES, RPCRecievers.Me, clothesData.SerializeNonAlloc());
        }
    }

    /// <summary>
    /// Owner only. It replaces the current clothes, records them in the wardrobe and resends the
    /// whole save to the server. Without loaded save data nothing happens.
    /// </summary>
    public void ClientUpdateClothes(PlayerClothesData clothesData)
    {
        if (IsLocal())
        {
            SavePlayerPersistentData saveData = GetPlayerPersistentData();
            if (saveData != null)
            {
                saveData.CurrentClothes = clothesData;
                saveData.ApplyCurrentClothesToWardrobe();
                ClientSendPersistentData();
            }
        }
    }

    /// <summary>
    /// Stores the flag on every side. On the server, disallowing destroys the character. Allowing
    /// calls ClientRequestRespawn with -1, so an active respawn system may handle it before the
    /// server respawns or spawns the character.
    /// </summary>
    private void ClientSetAllowedPlayerCharacter_Internal(bool bAllowedPlayerCharacter)
    {
        if (networkObject == null)
        {
            return;
        }
        this.bAllowedPlayerCharacter = bAllowedPlayerCharacter;

        if (networkObject.IsServer())
        {
            if (!bAllowedPlayerCharacter)
            {
                ServerDestoryPlayerCharacter();
            }
            else
            {
                ClientRequestRespawn();
            }
        }
    }

    /// <summary>
    /// Server-only. Duplicates are ignored. The newest system becomes active at once and is placed
    /// on top of the stack.
    /// </summary>
    public void AddRespawnSystem(RespawnSystem respawnSystem)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        if(serverRespawnSystems.Contains(respawnSystem))
        {
            return;
        }

        SetRespawnSystem(respawnSystem);

        serverRespawnSystems.Add(respawnSystem);
    }

    /// <summary>
    /// Server-only. Removing the active system falls back to the last one still in the list, or
    /// none. Example: add A then B (B active); remove B makes A active; remove A leaves none.
    /// Removing an inactive system leaves the active one unchanged.
    /// </summary>
    public void RemoveRespawnSystem(RespawnSystem respawnSystem)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        serverRespawnSystems.Remove(respawnSystem);

        if (respawnSystem == this.respawnSystem)
        {
            if(serverRespawnSystems.Count > 0)
            {
                SetRespawnSystem(serverRespawnSystems[serverRespawnSystems.Count - 1]);
            }
            else
            {
                SetRespawnSystem(null);
            }

        }
    }

    /// <summary>
    /// Updates the active system only on change. The server tells the owner, stamped with the
    /// current timestep. If the system's network object is not started yet, the send waits until
    /// its networkStart callback.
    /// </summary>
    private void SetRespawnSystem(RespawnSystem respawnSystem)
    {
        if (this.respawnSystem != respawnSystem)
        {
            this.respawnSystem = respawnSystem;
            if (networkObject != null && networkObject.IsServer())
            {
                if (respawnSystem)
                {
                    if(respawnSystem.networkObject == null)
                    {
                        respawnSystem.networkStart.AddCallback(x =>
                        {
                            networkObject.SendRPC(RPC_CLIENT_SET_RESPAWN_SYSTEM, RPCRecievers.Me, true, HawkNetworkManager.DefaultInstance.GetTimestep(), respawnSystem.networkObject.GetNetworkID());
                        });
                    }
                    else
                    {
                        networkObject.SendRPC(RPC_CLIENT_SET_RESPAWN_SYSTEM, RPCRecievers.Me, true, HawkNetworkManager.DefaultInstance.GetTimestep(), respawnSystem.networkObject.GetNetworkID());
                    }

                }
                else
                {
                    networkObject.SendRPC(RPC_CLIENT_SET_RESPAWN_SYSTEM, RPCRecievers.Me, false, HawkNetworkManager.DefaultInstance.GetTimestep());
                }
            }
        }
    }

    public MinimapCamera GetMinimapCamera()
    {
        return minimapCamera;
    }

    public bool HasRecievedSave()
    {
        return bHasRecievedSave;
    }

    /// <summary>
    /// A sleeping character blocks respawn regardless of handles.
    /// </summary>
    public bool IsAllowedToRespawn()
    {
        if (playerCharacter && playerCharacter.IsSleeping())
        {
            return false;
        }

        return bAllowedToRespawn;
    }

    /// <summary>
    /// Reference-counted blocking: each false call adds its handle and each true call removes one.
    /// Example: A and B block; releasing A still blocks; releasing B allows. List.Add keeps
    /// duplicates, so a handle added twice must be released twice.
    /// </summary>
    public void SetAllowedToRespawn(object handle, bool bAllowedToRespawn)
    {
        if (bAllowedToRespawn)
        {
            allowRespawningHandles.Remove(handle);
            if (allowRespawningHandles.Count <= 0)
            {
                this.bAllowedToRespawn = true;
            }
        }
        else
        {
            allowRespawningHandles.Add(handle);
            this.bAllowedToRespawn = false;
        }
    }

    public SavePlayerPersistentData GetPlayerPersistentData()
    {
        return playerPersistentData;
    }

    public string GetPlayerName()
    {
        return playerName;
    }

    /// <summary>
    /// Implicit Unity object-to-bool conversion: true while a live free camera is assigned.
    /// </summary>
    public bool IsInFreeCam()
    {
        return freeCamera;
    }

    public GameplayCamera GetGameplayCamera()
    {
        return gameplayCamera;
    }

    public int GetLocalPlayerid()
    {
        return localPlayerid;
    }

    /// <summary>
    /// Index 0 is the first local player; any higher index is an extra splitscreen player.
    /// </summary>
    public bool IsSplitscreenPlayer()
    {
        return localPlayerid > 0;
    }

    public bool IsLocal()
    {
        return (networkObject != null && networkObject.IsOwner());
    }

    public PlayerCharacter GetPlayerCharacter()
    {
        return playerCharacter;
    }

    public PlayerControllerInteractor GetPlayerControllerInteractor()
    {
        return controllerInteractor;
    }

    public PlayerControllerInputManager GetPlayerControllerInputManager()
    {
        return controllerInputManager;
    }

    public PlayerControllerInputHint GetPlayerControllerInputHint()
    {
        return controllerInputHint;
    }

    public PlayerControllerPet GetPlayerControllerPet()
    {
        return controllerPet;
    }

    public PlayerControllerUI GetPlayerControllerUI()
    {
        return controllerUI;
    }

    public PlayerControllerSettings GetPlayerControllerSettings()
    {
        return controllerSettings;
    }

    public PlayerVehicle GetPlayerVehicle()
    {
        if (!playerTransform)
        {
            return null;
        }

        return playerTransform.GetComponent<PlayerVehicle>();
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    public Transform GetPlayerTransform()
    {
        return playerTransform;
    }

    public virtual bool IsAllowedPlayerBasedUI()
    {
        return true;
    }
    public bool IsAllowedPlayerCharacter()
    {
        return bAllowedPlayerCharacter;
    }

    public virtual bool IsAllowedSavedClothes()
    {
        return bAllowedSavedClothes;
    }

    public void SetAllowedSavedClothes(bool bAllowedSavedClothes)
    {
        this.bAllowedSavedClothes = bAllowedSavedClothes;
    }

    public bool HasRespawnSystem()
    {
        return respawnSystem;
    }

    /**
	 * World->Minimap Waypoints Part I
	 * 
	 * These Methods are used to create, assign and clear the waypoint.
	 */
    public void ShowWaypoint(Vector3 point, Sprite sprite)
    {
        // Owner only. The single waypoint icon is reused if present, or created as a child of this
        // controller. It is then hidden from all and shown for this controller, clamped to the
        // minimap edge.
        if (!IsLocal())
        {
            return;
        }

        if (waypointIcon)
        {
            waypointIcon.transform.position = point;
        }
        else
        {
            GameObject waypointObj = new GameObject(GetPlayerName() + "_Waypoint");
            waypointObj.transform.position = point;
            waypointObj.transform.parent = transform;//move this as a child of the player

            waypointIcon = waypointObj.AddComponent<MinimapIcon>();
        }

        waypointIcon.SetIcon(sprite, MinimapCategory.Waypoint);
        waypointIcon.HideAll();
        waypointIcon.Show(this);
        waypointIcon.SetClampToMinimap(true);
    }

    /**
	 * World->Minimap Waypoints Part II
	 * 
	 * These Methods are used to create, assign and clear the waypoint.
	 */
    public void HideWaypoint()
    {
        // Owner only. It destroys the waypoint object and clears the reference so the next
        // ShowWaypoint creates a new one.
        if (!IsLocal())
        {
            return;
        }

        if (waypointIcon)
        {
            Destroy(waypointIcon.gameObject);
            waypointIcon = null;
        }
    }

    /**
	 * World->Minimap Waypoints Part III-VII
	 * 
	 * This method is used to return the initialized going valued waypoint
	 */
    public MinimapIcon GetWaypointIcon()
    {
        return waypointIcon;
    }

    public virtual bool IsAllowedToSleep()
    {
        return false;
    }

    /// <summary>
    /// Returns null when no respawn system is active. Otherwise it returns that system's options
    /// for this player.
    /// </summary>
    public List<RespawnOption> GetRespawnOptions()
    {
        if (!respawnSystem)
        {
            return null;
        }

        return respawnSystem.GetRespawnOptions(this);
    }

    public BaseGameState GetGameState()
    {
        return UnitySingleton<BaseGameState>.Instance;
    }

    public T GetGameState<T>() where T : BaseGameState
    {
        return UnitySingleton<BaseGameState>.Instance as T;
    }

    public RespawnSystem GetRespawnSystem()
    {
        return respawnSystem;
    }

    /// <summary>
    /// Replaces the icon only if it still shows the old default. An icon set with SetMinimapIcon is
    /// kept.
    /// </summary>
    public void SetDefaultMinimapIcon(Sprite defaultMinimapIcon)
    {
        Sprite oldSprite = this.defaultMinimapIcon;
        this.defaultMinimapIcon = defaultMinimapIcon;
        if (minimapIcon && minimapIcon.GetIconSprite() == oldSprite)
        {
            minimapIcon.SetIcon(defaultMinimapIcon, minimapIcon.GetMinimapCategory());
        }
    }

    /// <summary>
    /// Puts back the default icon, keeping the icon's current minimap category.
    /// </summary>
    public void ResetMinimapIcon()
    {
        if (minimapIcon)
        {
            minimapIcon.SetIcon(defaultMinimapIcon, minimapIcon.GetMinimapCategory());
        }
    }

    /// <summary>
    /// If false this will only clamp it locally
    /// </summary>
    /// <param name="bClampOnMinimap"></param>
    /// <param name="playerController"></param>
    public void SetClampOnMinimap(bool bClampOnMinimap, PlayerController playerController)
    {
        // Forwards the clamp setting, together with the given controller, to this player's own
        // minimap icon.
        if (minimapIcon)
        {
            minimapIcon.SetClampToMinimap(bClampOnMinimap, playerController);
        }
    }

    public void SetMinimapIcon(Sprite sprite)
    {
        if (minimapIcon)
        {
            minimapIcon.SetIcon(sprite, minimapIcon.GetMinimapCategory());
        }
    }

    /// <summary>
    /// Turns the gameplay camera's Camera component on or off, if both exist.
    /// </summary>
    public void SetMainCameraRenderingEnabled(bool bEnabled)
    {
        if (gameplayCamera)
        {
            Camera mainCamera = gameplayCamera.GetCamera();
            if (mainCamera)
            {
                mainCamera.enabled = bEnabled;
            }
        }
    }

    public Sprite GetDefaultMinimapIcon()
    {
        return defaultMinimapIcon;
    }

    /// <summary>
    /// Shows or hides the gameplay, job and gamemode canvases together by toggling their
    /// GameObjects. Missing canvases are skipped.
    /// </summary>
    public void SetAllUIVisible(bool bVisible)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                gameplayCanvas.gameObject.SetActive(bVisible);
            }

            UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                jobCanvas.gameObject.SetActive(bVisible);
            }

            UIPlayerBasedGamemodeCanvas gamemodeCanvas = playerBasedUI.GetUIGamemodeCanvas();
            if (gamemodeCanvas)
            {
                gamemodeCanvas.gameObject.SetActive(bVisible);
            }
        }
    }

    /// <summary>
    /// Does nothing without minimap support or a full UI chain.
    /// </summary>
    public void SetMinimapVisible(bool bVisible)
    {
        if (!bMinimapSupported)
        {
            return;
        }
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = gameplayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    if (bVisible)
                    {
                        gameCanvas.ShowMinimap();
                    }
                    else
                    {
                        gameCanvas.HideMinimap();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Passes the handle to the game canvas, which keeps track of minimap locks. UnlockMinimap must
    /// be called with the same handle.
    /// </summary>
    public void LockMinimap(object handle)
    {
        if (!bMinimapSupported)
        {
            return;
        }
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = gameplayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    gameCanvas.LockMinimap(handle);
                }
            }
        }
    }

    public void UnlockMinimap(object handle)
    {
        if (!bMinimapSupported)
        {
            return;
        }
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (gameplayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gameCanvas = gameplayCanvas.GetGameCanvas();
                if (gameCanvas)
                {
                    gameCanvas.UnlockMinimap(handle);
                }
            }
        }
    }

    public SavePlayerSettingsData GetPlayerSettings()
    {
        return playerSettingsData;
    }

    public int GetPlayerSaveSelectedSlot()
    {
        return playerSaveSelectedSlot;
    }

    public CameraFocus GetCurrentCameraFocus()
    {
        return currentCameraFocus;
    }

    /// <summary>
    /// Adds the mod component on first request and reuses it after that.
    /// </summary>
    public ModPlayerController GetModPlayerController()
    {
        if (!modController)
        {
            modController = gameObject.AddComponent<ModPlayerController>();
        }

        return modController;
    }

    /// <summary>
    /// Unity's editor Reset callback. It adds the interactor, which is not a required component,
    /// when this component is added or reset.
    /// </summary>
    private void Reset()
    {
        if (GetComponent<PlayerControllerInteractor>() == null)
        {
            gameObject.AddComponent<PlayerControllerInteractor>();
        }
    }
}
