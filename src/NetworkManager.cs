/*
 * Wraps a HawkNetworkManager in a lazily created singleton component that survives scene loads. It
 * starts hosting, joining or offline play and records which of these modes is active. It forwards
 * the underlying manager's connection, message, ping and player events to its own public callbacks
 * and to the loading and prompt UI. Awake takes the default HawkNetworkManager and subscribes to
 * its events. After that, the serverType field lets HostServer, JoinServer and OfflineMode begin
 * only while it is None, and a disconnect resets it. While connected, Update samples cumulative
 * byte and packet counters about once a second and publishes the differences. A Steam subclass
 * hosts through a peer-to-peer manager and joins lobbies when a Steam friend invite arrives.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkMasterTransformSync))]
public class WobblyNetworkManager : MonoBehaviour
{
    /// <summary>
    /// Holds the mode set by the last start call. None means no session has been started, and only
    /// None lets the base start methods proceed. EditorFakeServer stops OnServerCreated from
    /// loading a scene.
    /// </summary>
    public enum ServerType
    {
        None,
        Offline,
        Server,
        Client,
        EditorFakeServer
    }
    public System.Action onServerConnected;
    public System.Action onClientConnected;
    public System.Action onServerDisconnected;
    public System.Action onClientDisconnected;
    /// <summary>
    /// Raised when the underlying manager accepts or drops a player, with that player's connection.
    /// </summary>
    public System.Action<HawkConnection> onServerPlayerConnected;
    public System.Action<HawkConnection> onServerPlayerDisconnected;

    /// <summary>
    /// Concrete component type that Instance searches for and creates. Anything assigned here must
    /// derive from WobblyNetworkManager, or the casts in Instance throw.
    /// </summary>
    public static Type HawkNetworkManagerType = typeof(WobblyNetworkManagerSteam);

    private static WobblyNetworkManager m_Instance;
    public static bool InstanceExists
    {
        get { return m_Instance != null; }
    }
    /// <summary>
    /// Set when the application quits, so that Instance stops finding or creating objects during
    /// teardown and returns whatever it already holds, which may be null.
    /// </summary>
    private static bool m_ShuttingDown = false;
    private static System.Object m_Lock = new System.Object();
    /// <summary>
    /// Resolves the singleton under m_Lock. It first looks for an existing component of
    /// HawkNetworkManagerType, and only if none is found does it build a new GameObject with that
    /// component, name it and keep it across scene loads. Later calls reuse m_Instance. A destroyed
    /// Unity object compares equal to null, so in that case it is looked up or created again.
    /// </summary>
    public static WobblyNetworkManager Instance
    {
        get
        {
            if (m_ShuttingDown)
            {
                return m_Instance;
            }
            lock (m_Lock)
            {
                if (m_Instance == null)
                {
                    m_Instance = (WobblyNetworkManager)FindObjectOfType(HawkNetworkManagerType);
                    if (m_Instance == null)
                    {
                        GameObject g = new GameObject();
                        m_Instance = (WobblyNetworkManager)g.AddComponent(HawkNetworkManagerType);
                        g.name = typeof(WobblyNetworkManager).ToString() + " (Singleton)";
                        DontDestroyOnLoad(g);
                    }
                }
                return m_Instance;
            }
        }
    }
    void OnApplicationQuit()
    {
        m_ShuttingDown = true;
    }

    /// <summary>
    /// Raised at each statistics sample with the bytes received since the previous sample.
    /// </summary>
    public delegate void OnInBytesPerSecondUpdated(ulong bytes);
    public OnInBytesPerSecondUpdated onInBytesPerSecondUpdated;

    /// <summary>
    /// Raised at each statistics sample with the bytes sent since the previous sample.
    /// </summary>
    public delegate void OnOutBytesPerSecondUpdated(ulong bytes);
    public OnInBytesPerSecondUpdated onOutBytesPerSecondUpdated;

    public delegate void OnPingUpdated(uint ping);
    public OnPingUpdated onPingUpdated;

    /// <summary>
    /// Receives every incoming message relayed by OnMessageRecieved, unchanged.
    /// </summary>
    public HawkNetworkManager.MessageRecievedEvent onMessageRecieved;

    /// <summary>
    /// Target used by JoinServer on a LiteNetworkManager. HostServer also passes the port. Set both
    /// with SetIpAddress and SetPort before starting.
    /// </summary>
    private string ipAddress;
    private ushort port;

    /// <summary>
    /// Despite the names, these hold the cumulative byte totals read at the previous sample. Each
    /// per-second value is the new total minus these.
    /// </summary>
    private ulong lastOutBytesPerSecond;
    private ulong lastInBytesPerSecond;

    private ulong currentOutBytesPerSecond;
    private ulong currentInBytesPerSecond;

    /// <summary>
    /// Time.time of the last sample. It starts at zero, so the first connected Update samples as
    /// soon as Time.time is at least one second.
    /// </summary>
    private float lastStatisticsTime;

    public delegate void OnPacketsTotalUpdated(ulong totalPackets, ulong reliablePackets, ulong unreliablePackets);
    public OnPacketsTotalUpdated onPacketsTotalPerSecondUpdated;

    public delegate void OnPacketsTotalUpdatedBatched(ulong totalPacketsBatched, ulong reliablePacketsBatched, ulong unreliablePacketsBatched);
    public OnPacketsTotalUpdatedBatched onPacketsTotalPerSecondBatchedUpdated;

    /// <summary>
    /// Cumulative sent-packet totals from the previous sample, used as the baseline for the next
    /// difference.
    /// </summary>
    private ulong lastPacketsTotalSent;
    private ulong lastReliablePacketsTotalSent;
    private ulong lastUnreliablePacketsTotalSent;

    private ulong currentPacketsTotalSentPerSecond;
    private ulong currentReliablePacketsTotalSentPerSecond;
    private ulong currentUnreliablePacketsTotalSentPerSecond;

    /// <summary>
    /// Cumulative batched-packet totals from the previous sample, used the same way as the sent
    /// totals.
    /// </summary>
    private ulong lastPacketsTotalBatched;
    private ulong lastReliablePacketsTotalBatched;
    private ulong lastUnreliablePacketsTotalBatched;

    private ulong currentPacketsTotalBatchedPerSecond;
    private ulong currentReliablePacketsTotalBatchedPerSecond;
    private ulong currentUnreliablePacketsTotalBatchedPerSecond;

    protected ServerType serverType;
    /// <summary>
    /// Scene that OnServerCreated loads after hosting succeeds. OnDisconnect resets it to Invaild,
    /// which means load nothing.
    /// </summary>
    protected LoadScene onServerConnectLoadScene;

    /// <summary>
    /// The HawkMasterTransformSync that RequireComponent guarantees on this object, exposed through
    /// GetHawkMasterTransformSync.
    /// </summary>
    private HawkMasterTransformSync masterRigidbodySync;
    protected HawkNetworkManager networkManager;

    /// <summary>
    /// True from a base HostServer call until OnServerCreated or OnDisconnect clears it. The
    /// loading screen shown by HostServer is tied to it.
    /// </summary>
    private bool bCreatingServer;
    /// <summary>
    /// Caches the sync component and the default HawkNetworkManager, then wires up its events. The
    /// object is kept across scene loads, so those subscriptions and the session state persist
    /// through level changes.
    /// </summary>
    protected virtual void Awake()
    {
        this.masterRigidbodySync = GetComponent<HawkMasterTransformSync>();
        this.networkManager = HawkNetworkManager.DefaultInstance;
        PlatformInstance.TouchInstance();

        InitializeNetworkManager(this.networkManager);
        DontDestroyOnLoad(this.gameObject);
    }
    protected virtual void OnEnable()
    {

    }
    protected virtual void OnDisable()
    {

    }
    protected virtual void OnDestroy()
    {

    }

    protected virtual void Start()
    {

    }
    /// <summary>
    /// Returns early when the manager is missing or destroyed, because a Unity object then converts
    /// to false. Handlers are added with +=, so this should run once per manager or every event
    /// would be handled twice.
    /// </summary>
    protected void InitializeNetworkManager(HawkNetworkManager networkManager)
    {
        if(!networkManager)
        {
            return;
        }
        networkManager.SetAuthenticator(new ConnectAuthentication());
        networkManager.onMessageRecieved += OnMessageRecieved;
        networkManager.onServerCreated += OnServerCreated;
        networkManager.onConnect += OnConnect;
        networkManager.onDisconnect += OnDisconnect;
        networkManager.onFailedToConnect += OnFailedToConnect;

        networkManager.onPlayerAccepted += OnServerPlayerConnected;
        networkManager.onPlayerDisconnected += OnServerPlayerDisconnected;

        networkManager.onPing += OnPing;
        networkManager.onJoining += OnJoining;

        networkManager.onErrorOccured += OnErrorOccured;
        networkManager.onKicked += OnKicked;

        networkManager.onActiveSceneChangingStarted += OnActiveSceneChangingStarted;
        networkManager.onActiveSceneChangingFinished += OnActiveSceneChangingFinished;

        // Seeds both player-count entries with "0". OnServerCreated later overwrites
        // playermaxcount with the real limit.
        SetupServerData();
    }
    private void SetupServerData()
    {
        networkManager.SetServerData("playercount", "0");
        networkManager.SetServerData("playermaxcount", "0");
    }
    private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
    {
        if (this.onMessageRecieved != null)
        {
            this.onMessageRecieved(sender, messageid, data);
        }
    }
    /// <summary>
    /// Refuses to start when already connected, when a mode is already set, or when the manager
    /// reports online play unavailable, and in each of those cases it leaves serverType untouched.
    /// Otherwise it sets Server mode, shows a loading screen, stores the optional scene and hosts
    /// with the maximum player count. A LiteNetworkManager also receives the configured port.
    /// </summary>
    public virtual void HostServer(LoadScene? scene = null)
    {
        if (this.networkManager.IsConnected())
        {
            return;
        }
        if (this.serverType != ServerType.None)
        {
            return;
        }

        if(!this.networkManager.IsOnlineAvaliable())
        {
            return;
        }
        Debug.Log(GetServerTag() + "Hosting Server");

        this.serverType = ServerType.Server;
        this.bCreatingServer = true;

        // The delegate returns true once OnServerCreated or OnDisconnect clears bCreatingServer.
        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, delegate () { return !this.bCreatingServer; }, true);

        // Without a scene argument the stored value is kept. After a disconnect that value is
        // Invaild, so OnServerCreated then loads nothing.
        if (scene.HasValue)
        {
            this.onServerConnectLoadScene = scene.Value;
        }

        if (this.networkManager is LiteNetworkManager liteNetworkMan)
        {
            liteNetworkMan.HostServer(GameInstance.GetMaxAllowedPlayers(), port);
        }
        else
        {
            this.networkManager.HostServer(GameInstance.GetMaxAllowedPlayers());
        }      
    }
    /// <summary>
    /// Sets Client mode before connecting, so repeated calls are ignored until a disconnect resets
    /// the mode. On the LiteNetworkManager path the address and port must already be set.
    /// </summary>
    public virtual void JoinServer()
    {
        if (this.networkManager.IsConnected())
        {
            return;
        }
        if (this.serverType != ServerType.None)
        {
            return;
        }

        this.serverType = ServerType.Client;
        Debug.Log(GetClientTag() + "Attempting to connect to " + this.ipAddress + ":" + this.port);

        if (this.networkManager is LiteNetworkManager liteNetworkMan)
        {
            liteNetworkMan.JoinServer(this.ipAddress, port);
        }
        else
        {
            this.networkManager.JoinServer();
        }
    }
    /// <summary>
    /// Uses the same guards as HostServer except the online-availability check, stores the optional
    /// scene and switches the manager to offline operation.
    /// </summary>
    public virtual void OfflineMode(LoadScene? scene = null)
    {
        if (this.networkManager.IsConnected())
        {
            return;
        }
        if (this.serverType != ServerType.None)
        {
            return;
        }

        this.serverType = ServerType.Offline;
        if (scene.HasValue)
        {
            this.onServerConnectLoadScene = scene.Value;
        }

        Debug.Log(GetServerTag() + "Hosting Server");
        this.networkManager.Offline();
    }
    /// <summary>
    /// Does nothing without a manager or an active connection. Mode and UI cleanup happen in
    /// OnDisconnect once the manager raises onDisconnect.
    /// </summary>
    public void Disconnect()
    {
        if (this.networkManager == null || !this.networkManager.IsConnected())
        {
            return;
        }
        Debug.Log("Disconnect");
        this.networkManager.Disconnect();
    }
    protected void OnJoining()
    {
        UnitySingleton<UIPromptsCanvas>.Instance.ShowJoiningUI();
    }
    protected void OnPing(uint ping)
    {
        if(this.onPingUpdated != null)
        {
            this.onPingUpdated(ping);
        }
    }
    /// <summary>
    /// Only reason 0, the code KickPlayer passes, produces the kicked prompt. Every other reason is
    /// ignored here.
    /// </summary>
    protected void OnKicked(int reason)
    {
        if(reason == 0)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Kicked", "You were kicked", new PromptButtonAction[] { new PromptButtonAction("Ok", null) });
        }
    }
    /// <summary>
    /// Hides the joining UI and notifies subscribers. Automatic physics stepping stays on only when
    /// this side is the server, and OnDisconnect switches it back on.
    /// </summary>
    protected void OnConnect()
    {
        Debug.Log(GetClientTag() + "Connected");
        UnitySingleton<UIPromptsCanvas>.Instance.HideJoiningUI();

        if (this.onClientConnected != null)
        {
            this.onClientConnected();
        }

        if (this.networkManager)
        {
            Physics.autoSimulation = this.networkManager.IsServer();
        }
    }
    /// <summary>
    /// Drops the given player with reason code 0, the code OnKicked reacts to.
    /// </summary>
    public void KickPlayer(HawkConnection connection)
    {
        if (this.networkManager)
        {
            this.networkManager.DisconnectPlayer(connection, 0);
        }
    }
    /// <summary>
    /// Resets the mode, the pending scene and the creation flag so that a new start call is
    /// accepted. It then saves, hides the loading and joining UI, returns to the main menu,
    /// restores automatic physics and finally notifies subscribers.
    /// </summary>
    protected void OnDisconnect()
    {
        Debug.Log(GetClientTag() + "Disconnected");

        this.serverType = ServerType.None;
        this.onServerConnectLoadScene = LoadScene.Invaild;
        this.bCreatingServer = false;

        SaveGameManager.Instance.SaveAll();
        UnitySingleton<UILoadingCanvas>.Instance.HideLoadingScreen(this);

        if (UnitySingleton<UIPromptsCanvas>.InstanceExists)
        {
            UnitySingleton<UIPromptsCanvas>.Instance.HideJoiningUI();
        }

        if ((UnitySingleton<GameInstance>.InstanceExists))
        {
            UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
        }

        Physics.autoSimulation = true;

        if (this.onClientDisconnected != null)
        {
            this.onClientDisconnected();
        }
    }
    protected void OnFailedToConnect(string reason)
    {
        Debug.Log(GetClientTag() + "Failed to connect to " + this.ipAddress + ":" + this.port);
        UnitySingleton<UIPromptsCanvas>.Instance.HideJoiningUI();
        UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Failed to connect", reason, new PromptButtonAction[] { new PromptButtonAction("Ok", null) });
    }
    protected void OnServerPlayerConnected(HawkConnection player)
    {
        if (this.onServerPlayerConnected != null)
        {
            this.onServerPlayerConnected(player);
        }
    }
    protected void OnServerPlayerDisconnected(HawkConnection player)
    {
        if (this.onServerPlayerDisconnected != null)
        {
            this.onServerPlayerDisconnected(player);
        }
    }
    /// <summary>
    /// Clears the mode and the creation flag, returns to the main menu and notifies
    /// onServerDisconnected subscribers.
    /// </summary>
    protected virtual void OnServerDisconnect()
    {
        Debug.Log(GetServerTag() + "Disconnected");

        this.serverType = ServerType.None;
        this.bCreatingServer = false;

        if ((UnitySingleton<GameInstance>.Instance))
        {
            UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
        }

        if (this.onServerDisconnected != null)
        {
            this.onServerDisconnected();
        }
    }
    /// <summary>
    /// Clearing bCreatingServer releases the loading screen that HostServer opened. The host's
    /// player name becomes the server name, and the real player limit replaces the seeded "0".
    /// Saved options choose between friends-only and public visibility, and that setting is left
    /// alone when no options exist. The requested scene is loaded last, unless none was given or
    /// the mode is EditorFakeServer.
    /// </summary>
    protected virtual void OnServerCreated()
    {
        Debug.Log(GetServerTag() + "Created");

        this.bCreatingServer = false;

        if (this.networkManager)
        {
            this.networkManager.SetServerName(this.networkManager.GetMyPlayerName());

            this.networkManager.SetServerVersion("EARLYACCESS-0.8.1.0-d83b821b2".GetHashCode().ToString());
            this.networkManager.SetServerData("playermaxcount", GameInstance.GetMaxAllowedPlayers().ToString());

            SaveOptionsData optionsData = SaveGameManager.Instance.GetOptionsData();
            if(optionsData != null)
            {
                this.networkManager.SetPublicType( optionsData.bOnlyFriends ? HawkPublicType.SteamFriendsOnly : HawkPublicType.Public);
            }
        }
        if (this.onServerConnectLoadScene != LoadScene.Invaild && this.serverType != ServerType.EditorFakeServer)
        {
            UnitySingleton<GameInstance>.Instance.Load(this.onServerConnectLoadScene);
        }
    }
    /// <summary>
    /// Disconnects, then returns to the main menu.
    /// </summary>
    protected virtual void OnServerFailed()
    {
        Debug.Log(GetServerTag() + "Failed");
        Disconnect();
        UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
    }
    /// <summary>
    /// Paired with OnActiveSceneChangingFinished through bStartedLoading. The screen is shown at
    /// most once however often a start event fires, and a finish event hides it only if a start
    /// event showed it.
    /// </summary>
    protected virtual void OnActiveSceneChangingStarted()
    {
        if (this.bStartedLoading)
        {
            return;
        }
        this.bStartedLoading = true;
        UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, null, true);
    }
    protected virtual void OnActiveSceneChangingFinished()
    {
        if (!this.bStartedLoading)
        {
            return;
        }
        this.bStartedLoading = false;
        UnitySingleton<UILoadingCanvas>.Instance.HideLoadingScreen(this);
    }
    private bool bStartedLoading;
    /// <summary>
    /// An address ban shows the supplied text and returns to the main menu. A server-disconnected
    /// error makes a client disconnect itself, while a host ignores it. Other errors get no
    /// handling here.
    /// </summary>
    protected virtual void OnErrorOccured(HawkSocketError error, string args)
    {
        switch (error)
        {
            case HawkSocketError.AddressBan:
                {
                    UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Error", args, new PromptButtonAction[] { new PromptButtonAction("Ok", null) });
                    UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu);
                }
                break;
            case HawkSocketError.ServerDisconnected:
                {
                    if(!IsServer())
                    {
                        Disconnect();
                    }
                }
                break;
        }
    }
    /// <summary>
    /// Statistics are sampled only while connected. While disconnected, the stored totals and the
    /// sample time keep their old values.
    /// </summary>
    protected virtual void Update()
    {
        if (!this.networkManager || !this.networkManager.IsConnected())
        {
            return;
        }

        UpdateNetStatistics();
    }
    /// <summary>
    /// Once at least a second has passed, each reported value is the current cumulative counter
    /// minus the one stored at the last sample. For example, received totals of 12000 and then
    /// 15000 report 3000. The difference covers the whole elapsed time, so a 1.5-second gap reports
    /// 1.5 seconds' worth of traffic.
    /// </summary>
    private void UpdateNetStatistics()
    {
        if (!this.networkManager)
        {
            return;
        }
        if((Time.time - this.lastStatisticsTime) >= 1.0f)
        {
            this.lastStatisticsTime = Time.time;

            this.currentInBytesPerSecond = this.networkManager.GetTotalRecievedBytes() - this.lastInBytesPerSecond;
            this.currentOutBytesPerSecond = this.networkManager.GetTotalSendBytes() - this.lastOutBytesPerSecond;

            this.lastInBytesPerSecond = this.networkManager.GetTotalRecievedBytes();
            this.lastOutBytesPerSecond = this.networkManager.GetTotalSendBytes();

            if(this.onInBytesPerSecondUpdated != null)
            {
                this.onInBytesPerSecondUpdated(this.currentInBytesPerSecond);
            }
            if(this.onOutBytesPerSecondUpdated != null)
            {
                this.onOutBytesPerSecondUpdated(this.currentOutBytesPerSecond);
            }

            this.currentPacketsTotalSentPerSecond = this.networkManager.GetTotalPacketsSent() - this.lastPacketsTotalSent;
            this.currentReliablePacketsTotalSentPerSecond = this.networkManager.GetTotalReliablePacketsSent() - this.lastReliablePacketsTotalSent;
            this.currentUnreliablePacketsTotalSentPerSecond = this.networkManager.GetTotalUnreliablePacketsSent() - this.lastUnreliablePacketsTotalSent;

            this.lastPacketsTotalSent = this.networkManager.GetTotalPacketsSent();
            this.lastReliablePacketsTotalSent = this.networkManager.GetTotalReliablePacketsSent();
            this.lastUnreliablePacketsTotalSent = this.networkManager.GetTotalUnreliablePacketsSent();

            this.currentPacketsTotalBatchedPerSecond = this.networkManager.GetTotalPacketsBatched() - this.lastPacketsTotalBatched;
            this.currentReliablePacketsTotalBatchedPerSecond = this.networkManager.GetTotalReliablePacketsBatched() - this.lastReliablePacketsTotalBatched;
            this.currentUnreliablePacketsTotalBatchedPerSecond = this.networkManager.GetTotalUnreliablePacketsBatched() - this.lastUnreliablePacketsTotalBatched;

            this.lastPacketsTotalBatched = this.networkManager.GetTotalPacketsBatched();
            this.lastReliablePacketsTotalBatched = this.networkManager.GetTotalReliablePacketsBatched();
            this.lastUnreliablePacketsTotalBatched = this.networkManager.GetTotalUnreliablePacketsBatched();

            if (this.onPacketsTotalPerSecondUpdated != null)
            {
                this.onPacketsTotalPerSecondUpdated(this.currentPacketsTotalSentPerSecond, this.currentReliablePacketsTotalSentPerSecond, this.currentUnreliablePacketsTotalSentPerSecond);
            }

            if(this.onPacketsTotalPerSecondBatchedUpdated != null)
            {
                this.onPacketsTotalPerSecondBatchedUpdated(this.currentPacketsTotalBatchedPerSecond, this.currentReliablePacketsTotalBatchedPerSecond, this.currentUnreliablePacketsTotalBatchedPerSecond);
            }
        }
    }

    /// <summary>
    /// Prefixes for log lines. The Steam subclass overrides both.
    /// </summary>
    public virtual string GetServerTag()
    {
        return "SERVER: ";
    }
    public virtual string GetClientTag()
    {
        return "CLIENT: ";
    }
    public WobblyNetworkManager.ServerType GetServerType()
    {
        return this.serverType;
    }
    
    /// <summary>
    /// False when the manager is missing or destroyed, as well as when it is not connected.
    /// </summary>
    public bool IsConnected()
    {
        return this.networkManager && this.networkManager.IsConnected();
    }
    public bool IsServer()
    {
        return this.networkManager && this.networkManager.IsServer();
    }
    public ulong GetOutBytesPerSecond()
    {
        return this.currentOutBytesPerSecond;
    }
    public ulong GetInBytesPerSecond()
    {
        return this.currentInBytesPerSecond;
    }

    

    public void SetIpAddress(string ipAddress)
    {
        this.ipAddress = ipAddress;
    }
    public void SetPort(ushort port)
    {
        this.port = port;
    }
    public HawkMasterTransformSync GetHawkMasterTransformSync()
    {
        return this.masterRigidbodySync;
    }
}
/// <summary>
/// Default concrete type that Instance creates, through HawkNetworkManagerType.
/// </summary>
public class WobblyNetworkManagerSteam : WobblyNetworkManager
{
    /// <summary>
    /// Casting the shared singleton throws InvalidCastException if HawkNetworkManagerType names a
    /// non-Steam type.
    /// </summary>
    public WobblyNetworkManagerSteam SteamInstance
    {
        get
        {
            return (WobblyNetworkManagerSteam)WobblyNetworkManager.Instance;
        }
    }
    protected override void Awake()
    {
        base.Awake();
    }
    /// <summary>
    /// Steam lobby invites are subscribed here and unsubscribed in OnDisable, so a disabled or
    /// destroyed manager no longer receives them from the static event.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        Steamworks.SteamFriends.OnGameLobbyJoinRequested += OnSteamJoinRequested;
    }
    protected override void OnDisable()
    {
        base.OnDisable();
        Steamworks.SteamFriends.OnGameLobbyJoinRequested -= OnSteamJoinRequested;

    }
    public override string GetServerTag()
    {
        return "STEAMSERVER: ";
    }
    public override string GetClientTag()
    {
        return "STEAMCLIENT: ";
    }

    /// <summary>
    /// Unlike the base version, it checks only the mode and not the connection or online
    /// availability, and it shows no loading screen. The cast throws if the manager is not a
    /// SteamP2PNetworkManager, and the truth test skips hosting when the manager is missing or
    /// destroyed.
    /// </summary>
    public override void HostServer(LoadScene? scene = null)
    {
        if (this.serverType != ServerType.None)
        {
            return;
        }

        Debug.Log(GetServerTag() + "Hosting Server");

        this.serverType = ServerType.Server;
        if (scene.HasValue)
        {
            this.onServerConnectLoadScene = scene.Value;
        }

        var steamNetworkMan = (SteamP2PNetworkManager)this.networkManager;
        if (steamNetworkMan)
        {
            steamNetworkMan.HostServer(GameInstance.GetMaxAllowedPlayers());
        }
    }
    public override void JoinServer()
    {
    }
    /// <summary>
    /// Instead of refusing, it ends any active mode with Disconnect, which is a no-op when not
    /// connected. It then sets Client mode and joins the lobby through the peer-to-peer manager.
    /// </summary>
    void JoinLobby(Steamworks.Data.Lobby lobbyid)
    {
        if (this.serverType != ServerType.None)
        {
            Disconnect();
        }

        Debug.Log(GetClientTag() + "Attemping to join lobby");
        this.serverType = ServerType.Client;

        var steamNetworkMan = (SteamP2PNetworkManager)this.networkManager;
        if (steamNetworkMan)
        {
            steamNetworkMan.JoinLobby(lobbyid);
        }
    }
    protected override void OnServerCreated()
    {
        base.OnServerCreated();
    }

    /// <summary>
    /// Loads the main menu first. When that load completes it runs the save-slot selection flow,
    /// and it joins the lobby only when that flow calls back.
    /// </summary>
    public void OnSteamJoinRequested(Steamworks.Data.Lobby lobby, Steamworks.SteamId steamId)
    {
        Debug.Log(GetClientTag() + "Requested to join " + steamId.Value + " lobby");
        UnitySingleton<GameInstance>.Instance.Load(LoadScene.MainMenu, (result) =>
        {
            UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(()=>
            {
                JoinLobby(lobby);

            });
        });
    }
}
