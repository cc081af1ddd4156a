/*
 * Runs as the game's persistent root object and wires the other managers together. On a first
 * Awake it creates input, platform, save, audio, UI and network singletons, then loads save data.
 * Each frame it toggles the debug view, picks the physics timestep and reports screen size
 * changes. The host picks the timestep from its saved options and sends it to clients, who apply
 * whatever the host last sent. It also keeps the registry of assigned player controllers and
 * characters, which the lookup, iteration and destroy helpers read and which sets the lobby's
 * player count and joinability.
 */
using HawkNetworking;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The execution order of -999 makes Unity run this component's Awake and Update before those of
/// scripts at the default order, so the managers it touches exist before most other scripts ask for
/// them.
/// </summary>
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.ExistsInScene, UnitySingletonAttribute.Type.LoadedFromResources }, false, "Prefabs/GameInstance", false, true)]
[RequireComponent(typeof(GameInstanceMode))]
[RequireComponent(typeof(GameInstanceDebug))]
[DefaultExecutionOrder(-999)]
public class GameInstance : UnitySingleton<GameInstance>
{
    public const string VERSION_TAG = "EARLYACCESS";
    public const string VERSION_MAJOR = "0";
    public const string VERSION_MINOR = "8";
    public const string VERSION_PATCH = "1";
    public const string VERSION_PATCH_MINOR = "0";
    public const string VERSION_REVISION = "d83b821b2";

    public const string VERSION_NO_TAG_NO_REV = VERSION_MAJOR + "." + VERSION_MINOR + "." + VERSION_PATCH + "." + VERSION_PATCH_MINOR;
    public const string VERSION = VERSION_TAG + "-" + VERSION_NO_TAG_NO_REV + "-" + VERSION_REVISION;
    public delegate void OnScreenSizeChangedEventHandler(Vector2 resolution);
    // Static, so listeners can subscribe before or without holding the instance; it fires from
    // UpdateScreenSizeChanged with the new width and height.
    public static OnScreenSizeChangedEventHandler onScreenSizeChanged;

    public delegate void OnAssignedPlayerCharacter(PlayerCharacter playerCharacter);
    // Raised by Assign(PlayerCharacter) after the character has been added to activeCharacters, so
    // handlers already see it in the list.
    public OnAssignedPlayerCharacter onAssignedPlayerCharacter;

    public delegate void OnUnassignedPlayerCharacter(PlayerCharacter playerCharacter);
    public OnUnassignedPlayerCharacter onUnassignedPlayerCharacter;

    public delegate void OnAssignedPlayerController(PlayerController playerController);
    // Raised by Assign(PlayerController) after the controller has been added to activeControllers
    // and, if it is local, to activeLocalControllers.
    public OnAssignedPlayerController onAssignedPlayerController;

    public delegate void OnUnassignedPlayerController(PlayerController playerController);
    public OnUnassignedPlayerController onUnassignedPlayerController;


    // Raised from OnSceneLoaded only for single-mode loads whose path maps to a known LoadScene
    // value.
    public System.Action<LoadScene> onSceneLoaded;


    // Holds a GUID string; Play, CheckTutorial and IsTutorialCompleted all parse it with
    // Guid.Parse, which throws if it is not a valid GUID.
    [SerializeField]
    [WorldMission()]
    private string tutorialMissionid;


    //Scenes
    const string SCENE_MAINMENU = "MainMenu";
    // This path is also compared back against the loaded scene's raw path in
    // GetLoadSceneFromLoadUnloadSceneData, so the two must stay identical.
    const string SCENE_WOBBLYISLAND = "Game/Scenes/WobblyIsland";



    //Components
    InputManager inputManager;                                  //Rewired Inputmanager reference
    // Looked up in Awake and assigned but not read anywhere else in this class.
    GameInstanceMode instanceMode;                              //instance mode reference
    // Filled lazily by GetGamemode, so it stays null until something asks for the gamemode.
    BaseGamemode gamemode;                                      //Gamemode reference
    HawkNetworkManager networkManager;                          //Network Manager reference
    // Set at the end of Initialized; GetPhysicsPrecisionMode reads options through it on every
    // Update.
    SaveGameManager saveGameManager;                            //Save Game Manager reference

    Vector2 currentResolution;

    // Set in OnApplicationQuit so that Load ignores scene requests made while the application is
    // shutting down.
    bool bApplicationQuitting;


    //Steam packets
    PhysicsPrecisionModePacket physicsPrecisionPacket;


    protected override void Awake()
    {
        // The base class runs first; when another instance already exists, this duplicate returns
        // at once and none of the setup below runs.
        base.Awake();
        if (GetRawInstance() != this && GetRawInstance() != null)
            return;
       

        // The debug component starts disabled; UpdateInput turns it on and off with F5.
        instanceDebug = GetComponent<GameInstanceDebug>();
        instanceDebug.enabled = false;
        



        //Rewired Input
        InitializeRewired();


        //Setup managers
        PlatformInstance.TouchInstance();
        // Needs to be set before the first Update, because UpdateOptimizePhysics calls IsServer
        // and IsConnected on it without a null check.
        networkManager = HawkNetworkManager.DefaultInstance; //Don't use instance so we can access networkManager public fields



        // Core managers come before the UI canvases, and Cursor lockState and the version log
        // lines come after both.
        Initialized();
        InitializedUI();

        instanceMode = GetComponent<GameInstanceMode>();

        //Setup cursor
        Cursor.lockState = CursorLockMode.Locked;


        Debug.Log(VERSION);
        Debug.Log("Graphics Multithreaded: " + SystemInfo.graphicsMultiThreaded);
        Debug.Log("Graphics Multithreaded Mode: " + SystemInfo.renderingThreadingMode);


        // Turns off the FMOD runtime's on-screen debug overlay.
        FMODUnity.RuntimeManager.Instance.isOverlayEnabled = false;



    }



    private void OnEnable()
    {
        // Network events are only hooked if a WobblyNetworkManager exists when this component is
        // enabled; one created later does not get these handlers until the next OnEnable.
        if (WobblyNetworkManager.Instance)
        {
            // Lets the host push the current physics precision to each newly connected player.
            WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;

            // Both server and client disconnects lead to the same forced local destruction of
            // every player object.
            WobblyNetworkManager.Instance.onServerDisconnected += OnNetworkCleanup;
            WobblyNetworkManager.Instance.onClientDisconnected += OnNetworkCleanup;


            WobblyNetworkManager.Instance.onMessageRecieved += OnMessageRecieved;
        }

        HawkSceneManager.onPreLoadActiveScene += OnPreLoadActiveScene;
        HawkSceneManager.onSceneLoaded += OnSceneLoaded;

        // Every modded gamemode that gets assigned receives a ModdableGamemode component from
        // OnModdedGamemodeAssigned.
        ModWobblyLife.ModBaseGamemode.AddAssignedCallback(OnModdedGamemodeAssigned);
    }
    private void OnDisable()
    {
        // Checks InstanceExists rather than the Instance property used in OnEnable, and then
        // unhooks the same handlers.
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;

            WobblyNetworkManager.Instance.onServerDisconnected -= OnNetworkCleanup;
            WobblyNetworkManager.Instance.onClientDisconnected -= OnNetworkCleanup;


            WobblyNetworkManager.Instance.onMessageRecieved -= OnMessageRecieved;
        }


        HawkSceneManager.onPreLoadActiveScene -= OnPreLoadActiveScene;
        HawkSceneManager.onSceneLoaded -= OnSceneLoaded;

        ModWobblyLife.ModBaseGamemode.RemoveAssignedCallback(OnModdedGamemodeAssigned);
    }


    void OnModdedGamemodeAssigned(ModWobblyLife.ModBaseGamemode gamemode)
    {
        gamemode.gameObject.AddComponent<ModdableGamemode>();
    }
    protected override void OnApplicationQuit()
    {
        base.OnApplicationQuit();

        bApplicationQuitting = true;
    }
    void Initialized()
    {
        // Audio banks load before the other managers are touched.
        if (AudioBankLoader.Instance)
            AudioBankLoader.Instance.Load();




        PersistentContentManager.TouchInstance();
        UnitySingleton<ConstantEventSystem>.TouchInstance();
        DynamicResolutionManager.TouchInstance();

        LocalPlayerManager.TouchInstance();
        PerFrameManager.TouchInstance();
        MusicManager.TouchInstance();
        TerrainLayerSurfaceManager.TouchInstance(); //create instance so we can calculate terrain material penetration
        RichPresenceManager.TouchInstance();

        AltitudeAirManager.TouchInstance();


        SaveGameManager.TouchInstance();
        VegetationManager.TouchInstance();


        HawkNetworkManager.TouchInstance();


        //Physics & Gameobject
        DynamicObjectEnableManager.TouchInstance();

        //Bad word filter
        if (!Crosstales.Common.Util.Singleton<Crosstales.BWF.BWFManager>.GetRawInstance())
        {
            // The bad word filter singleton is created only when no raw instance exists yet, so a
            // filter already placed in the scene is kept.
            Crosstales.Common.Util.Singleton<Crosstales.BWF.BWFManager>.CreateInstance(true, true, false);
        }

        // first load save data
        SaveGameManager.Instance?.LoadAll();
        saveGameManager = SaveGameManager.Instance;
    }
    void InitializedUI()
    {
        UIConstantCanvas.TouchInstance();
        UIStatisticsCanvas.TouchInstance();
        UILoadingCanvas.TouchInstance();

        // The statistics canvas is created here and hidden straight away.
        UIStatisticsCanvas.Instance?.Hide();
    }
    void InitializeRewired()
    {
        // An InputManager already in the scene takes precedence; otherwise the prefab is loaded
        // from Resources and instantiated.
        inputManager = FindObjectOfType<InputManager>();

        if (!inputManager)
        {
            InputManager inputManagerPrefab = Resources.Load<InputManager>("Prefabs/Utils/Rewired Input Manager");
            inputManager = Instantiate(inputManagerPrefab);
        }
    }

    public void Load(LoadScene loadScene, System.Action<LoadUnloadSceneData> onSceneLoaded = null)
    {
        // Requests made while quitting are dropped without a callback.
        if (bApplicationQuitting)
            return;

        // GetSceneData returns null for any LoadScene value other than MainMenu and WobblyIsland.
        LoadUnloadSceneData sceneData = GetSceneData(loadScene);


        if (onSceneLoaded != null)
        {
            // The caller's callback is not run on completion itself but 0.3 seconds later on a
            // coroutine of this object, so it receives the same scene data after a short delay.
            sceneData.complete += (x) =>
            {
                IEnumerator Cwait(LoadUnloadSceneData sceneData) //Gives the new world scene time to finish loading
                {
                    yield return new WaitForSeconds(0.3f);
                    onSceneLoaded?.Invoke(sceneData);
                }
                StartCoroutine(Cwait(x));


            };
        }


        // The load starts whether or not a callback was given; OnPreLoadActiveScene and
        // OnSceneLoaded then react through HawkSceneManager's events.
        HawkSceneManager.LoadSceneAsync(sceneData);

    }

    private void Update()
    {
        // Order per frame: debug toggle, physics timestep, then screen size check.
        UpdateInput();

        UpdateOptimizePhysics();

        UpdateScreenSizeChanged();
    }

    void UpdateScreenSizeChanged()
    {
        // currentResolution starts at zero, so the first Update always fires onScreenSizeChanged
        // with the real size.
        if(Screen.width != currentResolution.x || Screen.height != currentResolution.y)
        {
            currentResolution = new Vector2(Screen.width, Screen.height);
            onScreenSizeChanged?.Invoke(currentResolution);
        }
    }

    void UpdateOptimizePhysics()
    {
        // High is used only as a starting value; both branches below overwrite it.
        PhysicsPrecisionMode physicsPrecision = PhysicsPrecisionMode.High;

        // The host and an unconnected game both use the locally saved setting; a connected client
        // uses the host's value instead.
        if (networkManager.IsServer() || !networkManager.IsConnected())
        {
            physicsPrecision = GetPhysicsPrecisionMode();
            if (networkManager.IsServer())
            {
                // The packet doubles as the last value sent, so the host sends to the other
                // players only when the setting changes, not every frame.
                if(physicsPrecision != physicsPrecisionPacket.physicsPrecision)
                {
                    physicsPrecisionPacket.physicsPrecision = physicsPrecision;
                    networkManager.HawkSendMessageOthers(HawkDeliveryMethod.ReliableOrdered, (byte)EMessageTypes.PhysicsPrecisionMode, physicsPrecisionPacket.SerializeNonAlloc());
                }
                
            }
        }
        else
            physicsPrecision = GetServerPhysicsPrecisionMode();


        // Unity's time settings are written only when the chosen precision differs from the last
        // applied one, so a new value from the host or the options takes effect on the next frame.
        if(physicsPrecision != currentPhysicsPrecision)
        {
            switch (physicsPrecision)
            {
                case PhysicsPrecisionMode.High:
                    // About 60 physics steps per second.
                    Time.fixedDeltaTime = 0.016666668f;
                    break;
                // About 45 physics steps per second, which makes physics cheaper per second of
                // game time.
                case PhysicsPrecisionMode.Low:
                    Time.fixedDeltaTime = 0.022222223f; //0.08f/3.6f (It's more accurate that way, x3 is standard)
                    break;                          
            }
            // Caps a single frame at two physics steps; for High that is about 0.0333 seconds, for
            // Low about 0.0444.
            Time.maximumDeltaTime = Time.fixedDeltaTime * 2;

            currentPhysicsPrecision = physicsPrecision;
        
        }

        
    }

    void UpdateInput()
    {
        if (Input.GetKeyDown(KeyCode.F5))
            instanceDebug.enabled = !instanceDebug.enabled;
    }

    // Nothing happens if there is no save mission data; otherwise the game always starts through
    // Play_Internal, with the tutorial mission state set first.
    public void Play(bool bOnline, LoadScene loadScene, bool bForceTutorial = false)
    {
        if (SaveGameManager.Instance.GetSaveMissionData() != null)
        {
            // Forcing the tutorial marks the tutorial mission as not completed, then starts
            // without showing a prompt.
            if (bForceTutorial)
            {
                SaveMissionData saveMissionData = SaveGameManager.Instance.GetSaveMissionData();

                if (saveMissionData !=null)
                    saveMissionData.Uncomplete(System.Guid.Parse(tutorialMissionid));

                Play_Internal(bOnline, loadScene);
                return;
            }

            // In the first callback the tutorial mission is left incomplete and play starts; in
            // the second it is marked complete before play starts.
            CheckTutorial(() =>
            {
                Play_Internal(bOnline, loadScene);
            },
            () =>
            {
                if (SaveGameManager.Instance.GetSaveMissionData() != null)
                    SaveGameManager.Instance.GetSaveMissionData().Complete(System.Guid.Parse(tutorialMissionid));

                Play_Internal(bOnline, loadScene);
            });
        }
        



    }

    public void CheckTutorial(System.Action onTutorial, System.Action onNoTutorial)
    { 
        // Assumes save mission data exists, as Play checks before calling; with an incomplete
        // tutorial the player is prompted, otherwise onNoTutorial runs straight away.
        if (!SaveGameManager.Instance.GetSaveMissionData().IsCompleted(System.Guid.Parse(tutorialMissionid)))
        {
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Tutorial", "Do you want to do the Tutorial?", new PromptButtonAction("Yes", () =>
            {
                onTutorial?.Invoke();
            }), new PromptButtonAction("No", () =>
            {
                // Choosing No marks the tutorial as completed before onNoTutorial runs, so the
                // prompt is not shown again.
                if (SaveGameManager.Instance.GetSaveMissionData() != null)
                    SaveGameManager.Instance.GetSaveMissionData().Complete(System.Guid.Parse(tutorialMissionid));

                onNoTutorial?.Invoke();
            }));
        }
        else
        {
            onNoTutorial?.Invoke();
        }
    }


    // Online starts a hosted server with the scene, offline starts offline mode with the same
    // scene; either way the network manager does the scene load.
    void Play_Internal(bool bOnline, LoadScene loadScene)
    {
        if (bOnline)
        {
            WobblyNetworkManager.Instance.HostServer(loadScene);
        }
        else
        {
            WobblyNetworkManager.Instance.OfflineMode(loadScene);
        }
    }
  

    void OnServerPlayerConnected(HawkConnection connection)
    {
        // Skips the host's own connection; other players get the current packet right away,
        // because the host sends it to everyone only when the value changes.
        if(networkManager && !connection.Me)
        {
            networkManager.HawkSendMessage(HawkDeliveryMethod.ReliableOrdered, (byte)EMessageTypes.PhysicsPrecisionMode, physicsPrecisionPacket.SerializeNonAlloc(), connection);
        }
    }

    void OnMessageRecieved(HawkConnection sender, int messageid, System.ArraySegment<byte> data)
    {
        // Messages from anyone other than the host are ignored, so only the host can set a
        // client's physics precision.
        if (!sender.IsHost)
            return;

        switch ((EMessageTypes)messageid)
        {
            case EMessageTypes.PhysicsPrecisionMode:
                // Replaces the stored packet; UpdateOptimizePhysics reads it through
                // GetServerPhysicsPrecisionMode on the next frame.
                physicsPrecisionPacket = physicsPrecisionPacket.Deserialize(data);
                break;
        }
    }

    void OnPreLoadActiveScene(LoadUnloadSceneData sceneData)
    {
        // Saves all data before the active scene changes, then shows the loading screen if its
        // canvas exists.
        SaveGameManager.Instance.SaveAll();

        if (UILoadingCanvas.Instance)
            UILoadingCanvas.Instance.ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(this, true);
    }

    void OnNetworkCleanup()
    {
        // Forced destruction removes the objects locally, since the network session they belong to
        // has ended.
        DestoryAllPlayerCharacters(true);
        DestoryAllPlayerControllers(true);
    }
    void OnSceneLoaded(LoadUnloadSceneData sceneData)
    {
        // Only single-mode loads, which replace the scene, trigger saving and cleanup; additive
        // loads are ignored.
        if (sceneData.loadMode != UnityEngine.SceneManagement.LoadSceneMode.Single)
            return;

        SaveGameManager.Instance.SaveAll();

        ParticleManager.TouchInstance();
        // Unloads unused assets and then runs a full garbage collection after each scene switch.
        Resources.UnloadUnusedAssets();
        System.GC.Collect();

        //Find out what scene has just loaded
        LoadScene loadScene = GetLoadSceneFromLoadUnloadSceneData(sceneData);

        if (loadScene != LoadScene.Invaild)
            onSceneLoaded?.Invoke(loadScene);
    }

    public static int GetMaxAllowedLocalPlayers()
    {
        // Assign and Unassign use GetMaxAllowedPlayers, not this value, to decide whether the
        // server is joinable.
        return 4;
    }

    public static int GetMaxAllowedPlayers()
    {
        return 4;
    }

    public PhysicsPrecisionMode GetPhysicsPrecisionMode()
    {
        //Get settings for physics precision mode
        SaveOptionsData saveOptionsData = saveGameManager.GetOptionsData();
        // Falls back to Low when there is no options data.
        if (saveOptionsData != null)
        {
            return saveOptionsData.physicsPrecision;
        }
        else
        {
            return PhysicsPrecisionMode.Low;
        }
    }

    public PhysicsPrecisionMode GetServerPhysicsPrecisionMode()
    {
        // Until a packet arrives from the host this returns whatever the packet field holds by
        // default.
        return physicsPrecisionPacket.physicsPrecision;
    }


    //Scene loading
    public LoadUnloadSceneData GetSceneData(LoadScene loadScene)
    {
        // Only the main menu and the island have scene data; every other value falls through to
        // null.
        switch (loadScene)
        {
            case LoadScene.MainMenu:
                return new LoadUnloadSceneData(SCENE_MAINMENU, false);
            case LoadScene.WobblyIsland:
                return new LoadUnloadSceneData(SCENE_WOBBLYISLAND, true);
        }
        return null;
    }
    public LoadScene GetLoadSceneFromLoadUnloadSceneData(LoadUnloadSceneData sceneData)
    {
        if (sceneData == null)
            return LoadScene.Invaild;

        // Maps back by exact string match against the constants; for example a raw path of
        // "MainMenu" gives LoadScene.MainMenu, and any other path gives Invaild.
        string rawPath = sceneData.GetPathRaw();

        if (rawPath == SCENE_MAINMENU)
            return LoadScene.MainMenu;
        else if (rawPath == SCENE_WOBBLYISLAND)
            return LoadScene.WobblyIsland;

        return LoadScene.Invaild;
    }
    public bool IsTutorialCompleted()
    {
        // Asks WorldMissionManager rather than the save mission data that Play and CheckTutorial
        // use.
        return WorldMissionManager.Instance.IsMissionCompleted(System.Guid.Parse(tutorialMissionid));
    }

    public InputManager GetInputManager()
    {
        return inputManager;
    }
    public List<PlayerCharacter> GetPlayerCharacters()
    {
        // Returns the live list, not a copy, so callers see later Assign and Unassign changes, and
        // changes they make to it alter the registry.
        return activeCharacters;
    }
    public List<PlayerController> GetPlayerControllers()
    {
        return activeControllers;
    }

    public LoadScene GetActiveLoadScene()
    {

        // Invaild when the active scene is neither the menu nor the island.
        return GetLoadSceneFromLoadUnloadSceneData(HawkSceneManager.GetActiveSceneData());
    }


    public bool IsPlayerControllerInputEnabled(Player player)
    {
        return IsPlayerControllerInputEnabled(GetPlayerController(player));
    }
    public bool IsPlayerControllerInputEnabled(PlayerController playerController)
    {
        if (!playerController)
            return false;

        PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        // Input counts as enabled only when the controller has an input manager and that manager
        // reports gameplay input enabled.
        return playerControllerInputManager && playerControllerInputManager.IsGameplayInputEnabled();
    }
    public Player GetRewiredPlayer(PlayerController playerController)
    {
        if (!playerController)
            return null;

        PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
        if (playerControllerInputManager)
            return playerControllerInputManager.GetRewiredPlayer();

        return null;
    }
    public List<PlayerController> GetPlayerControllersWithinRadius(Vector3 position, float radius, bool bLocalOnly = true)
    {
        List<PlayerController> foundPlayerControllers = new List<PlayerController>();
        
        List<PlayerController> playerControllers = GetPlayerControllers();

        for(int i = 0; i < playerControllers.Count; i++)
        {
            // Skips entries Unity considers null, such as destroyed controllers still in the list.
            if (!playerControllers[i])
                continue;

            if (bLocalOnly && !playerControllers[i].IsLocal())
                continue;

            Transform transform = playerControllers[i].GetPlayerTransform();
            if (!transform)
                continue;

            // The radius check is inclusive; with radius 5 a player exactly 5 units away is
            // included.
            if (Vector3.Distance(position, transform.position) <= radius)
            {
                foundPlayerControllers.Add(playerControllers[i]);
            }

        }

        return foundPlayerControllers;

        
    }

    public PlayerController GetPlayerController(Player player)
    {
        PlayerController controller = null;
        // The return inside the lambda only leaves that call, so iteration goes on and the last
        // matching controller is the one returned.
        IteratePlayerControllers((x) =>
        {
            if (x && x.GetPlayerControllerInputManager() && x.GetPlayerControllerInputManager().GetRewiredPlayer() == player)
            {
                controller = x;
                return;
            }

        });

        return controller;
    }

    public PlayerController GetPlayerControllerByLocalID(int localID)
    {
        PlayerController controller = null;

        // As in the lookup above, the last controller with this local id is the one returned.
        IteratePlayerControllers((x) =>
        {
            if (x && x.GetLocalPlayerid() == localID)
            {
                controller = x;
                return;
            }
        });

        return controller;
    }



    public PlayerController GetFirstLocalPlayerController()
    {
       // Takes the first controller in the local list, which is the order in which local
       // controllers were assigned.
       List<PlayerController> localPlayerControllers = GetLocalPlayerControllers();
       return localPlayerControllers.Count > 0 ? localPlayerControllers[0] : null;
    }



    public void GetLocalPlayerControllersNonAlloc(List<PlayerController> controllers)
    {
        // The caller's list is reused; here controllers are picked by network ownership, not by
        // the IsLocal check that fills activeLocalControllers.
        controllers.Clear();
        for (int i = 0; i < activeControllers.Count; i++)
        {
            if (activeControllers[i].networkObject.IsOwner())
            {
                controllers.Add(activeControllers[i]);
            }
        }
    }

    public List<PlayerController> GetLocalPlayerControllers()
    {
        return activeLocalControllers;
    }


    public void DestoryAllPlayerCharacters(bool bForce = false)
    {
        IteratePlayerCharacters(x =>
        {
            if (x)
            {
                // With bForce the GameObject is destroyed directly; without it destruction goes
                // through the network object.
                if (bForce)
                    Destroy(x.gameObject);
                else
                    x.networkObject.Destroy();
            }


        });
    }
    public void DestoryAllPlayerControllers(bool bForce)
    {
        // Null entries never reach this lambda, because the generic iterator skips them.
        IteratePlayerControllers(x =>
        {
            if (bForce)
            {
                Destroy(x.gameObject);
            }
            else
                x.networkObject.Destroy();


        });
    }
    public void DestoryAllPlayerCharacters(HawkConnection player)
    {
        IteratePlayerCharacters(x =>
        {
            // Without a force option, this always destroys through the network object, and only
            // for characters owned by the given connection.
            if (x.networkObject.GetOwner() == player)
            {
                x.networkObject.Destroy();
            }
        });
    }
    public void DestoryAllPlayerControllers(HawkConnection player)
    {
        IteratePlayerControllers(x =>
        {
            if (x.networkObject.GetOwner() == player)
            {
                x.networkObject.Destroy();

            }

        });
    }
    public void IterateLocalPlayerControllers(System.Action<PlayerController> expression)
    {

        List<PlayerController> localPlayerControllers = GetLocalPlayerControllers();
        for (int i = 0; i < localPlayerControllers.Count; i++)
        {
            expression?.Invoke(localPlayerControllers[i]);
        }
    }

    public T GetPlayerControllerByNetworkID<T>(uint networkid) where T : PlayerController
    {
        for (int i = 0; i < activeControllers.Count; i++)
        {
            // Linear scan; the as-cast returns null when the matching controller is not of type T.
            if (activeControllers[i].networkObject.GetNetworkID() == networkid)
                return activeControllers[i] as T;
        }
        return null;
    }

    public T GetPlayerCharacterByNetworkID<T>(uint networkid) where T : PlayerCharacter
    {
        foreach (PlayerCharacter playerCharacter in activeCharacters)
        {
            // A direct cast, unlike the as-cast used for controllers, so a character that is not a
            // T throws InvalidCastException.
            T typedCharacter = (T)playerCharacter;
            if (typedCharacter.networkObject.GetNetworkID() == networkid)
                return typedCharacter;
        }
        return null;
    }
    public PlayerCharacter GetPlayerCharacterByNetworkID(uint networkid)
    {
        return GetPlayerCharacterByNetworkID<PlayerCharacter>(networkid);
    }
    public PlayerController GetPlayerControllerByNetworkID(uint networkid)
    {
        return GetPlayerControllerByNetworkID<PlayerController>(networkid);
    }

    public PlayerController GetPlayerController(HawkConnection connection, int localPlayerid)
    {
        foreach (PlayerController controller in activeControllers)
        {
            // A controller matches only when both the owning connection and the local player id
            // agree, which tells apart several local players on one connection.
            if (controller && controller.networkObject.GetOwner() == connection && controller.GetLocalPlayerid() == localPlayerid)
                return controller;
        }
        return null;
    }
    
    [System.Obsolete]
    public PlayerController GetMyController()
    {
        foreach (PlayerController controller in activeControllers)
        {
            if (controller.networkObject.IsOwner())
                return controller;
        }
        return null;
    }
    public PlayerController GetPlayerController(PlayerCharacter playerCharacter)
    {
        return GetPlayerController<PlayerController>(playerCharacter);
    }
    public T GetPlayerController<T>(PlayerCharacter playerCharacter) where T : PlayerController
    {
        foreach (PlayerController controller in activeControllers)
        {
            // Also a direct cast, so every active controller must be a T for this lookup to return
            // without throwing.
            T typedController = (T)controller;
            if (typedController.GetPlayerCharacter() == playerCharacter)
                return typedController;
        }
        return null;
    }


    public void IteratePlayerCharacters(System.Action<PlayerCharacter> expression)
    {
        for (int i = 0; i < activeCharacters.Count; i++)
        {

            expression?.Invoke(activeCharacters[i]);
        }
    }

    public void IteratePlayerControllers<T>(System.Action<T> expression) where T : PlayerController
    {
        for (int i = 0; i < activeControllers.Count; i++)
        {
            // The as-cast together with Unity's bool conversion skips both controllers of another
            // type and destroyed ones.
            T controller = activeControllers[i] as T;
            if(controller)
                expression?.Invoke(controller);
        }
    }

    public void IteratePlayerControllers(System.Action<PlayerController> expression)
    {
        IteratePlayerControllers<PlayerController>(expression);
    }

    public BaseGamemode GetGamemode()
    {
        // Cached after the first search; the Unity null check searches again once the cached
        // gamemode has been destroyed.
        if (!gamemode)
            gamemode = FindObjectOfType<BaseGamemode>();
        return gamemode;
    }
    public T GetGamemode<T>() where T : BaseGamemode
    {
        return GetGamemode() as T;
    }




    #region Assigning Management

    /// <summary>
    /// Assigns my playercharacter to the manager.
    /// </summary>
    public void Assign(PlayerCharacter playerCharacter)
    {
        // Null characters are ignored; adding the same character twice puts it in the list twice.
        if (playerCharacter)
        {
            activeCharacters.Add(playerCharacter);
            onAssignedPlayerCharacter?.Invoke(playerCharacter);
        }
    }

    public void Unassign(PlayerCharacter playerCharacter)
    {
        if (playerCharacter)
        {
            // List.Remove takes out only the first occurrence, and the event fires even when the
            // character was not in the list.
            activeCharacters.Remove(playerCharacter);
            onUnassignedPlayerCharacter?.Invoke(playerCharacter);
        }
    }


    public void Assign(PlayerController playerController)
    {
        if (playerController)
        {
            // Every controller goes into activeControllers, and local ones also go into
            // activeLocalControllers, which GetLocalPlayerControllers returns.
            activeControllers.Add(playerController);

            if (playerController.IsLocal())
            {
                activeLocalControllers.Add(playerController);

            }
            onAssignedPlayerController?.Invoke(playerController);
        }

        // The player count and joinability are updated even when a null controller was passed in.
        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.SetServerData("playercount", activeControllers.Count.ToString());
            if (HawkNetworkManager.DefaultInstance.IsServer())
            {
                int maxPlayers = GetMaxAllowedPlayers();
                // With a maximum of 4, three controllers leave the server joinable and a fourth
                // closes it.
                HawkNetworkManager.DefaultInstance.SetJoinable(activeControllers.Count < maxPlayers);
            }
        }
    }

    public void Unassign(PlayerController playerController)
    {
        if (playerController)
        {
            activeControllers.Remove(playerController);
            // IsLocal is checked again here, so a controller should not change locality between
            // Assign and Unassign or it may stay in the local list.
            if (playerController.IsLocal())
                activeLocalControllers.Remove(playerController);

            onUnassignedPlayerController?.Invoke(playerController);
        }

        if (HawkNetworkManager.DefaultInstance)
        {
            // Uses the count after removal, so going from 4 to 3 controllers makes the server
            // joinable again.
            HawkNetworkManager.DefaultInstance.SetServerData("playercount", activeControllers.Count.ToString());

            if (HawkNetworkManager.DefaultInstance.IsServer())
            {
                int maxPlayers = GetMaxAllowedPlayers();
                HawkNetworkManager.DefaultInstance.SetJoinable(activeControllers.Count < maxPlayers);
            }
        }

    }
    #endregion


    // The registry behind all lookup, iteration and destroy helpers, filled only by Assign and
    // emptied only by Unassign.
    List<PlayerController> activeControllers = new List<PlayerController>();
    List<PlayerCharacter> activeCharacters = new List<PlayerCharacter>();

    // A subset of activeControllers holding those whose IsLocal was true at assignment.
    List<PlayerController> activeLocalControllers = new List<PlayerController>();

    GameInstanceDebug instanceDebug;

    // The last precision written to Time.fixedDeltaTime; UpdateOptimizePhysics compares against it
    // so the time settings change only when needed.
    PhysicsPrecisionMode currentPhysicsPrecision;


}
