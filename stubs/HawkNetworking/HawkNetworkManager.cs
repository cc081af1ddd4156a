// Stand-in for HawkNetworking.HawkNetworkManager and its transports SteamP2PNetworkManager and LiteNetworkManager
// (the maker's networking library is not here). No socket is opened: this process can host (or play offline), in
// which case it is server and client at once and its own connection is the only one (let in through the game's
// authenticator, as any connection is); joining another machine fails as with no reachable host. The manager numbers
// network objects, runs their start callbacks, dispatches messages to this process's handlers and destroys network
// objects.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace HawkNetworking
{
    public class HawkNetworkManager : MonoBehaviour
    {
        public delegate void MessageRecievedEvent(HawkConnection sender, int messageid, ArraySegment<byte> data);

        private static HawkNetworkManager instance;

        public MessageRecievedEvent onMessageRecieved;
        public Action onServerCreated;
        public Action onConnect;
        public Action onDisconnect;
        public Action<string> onFailedToConnect;
        public Action<HawkConnection> onPlayerAccepted;
        public Action<HawkConnection> onPlayerDisconnected;
        public Action<uint> onPing;
        public Action onJoining;
        public Action<HawkSocketError, string> onErrorOccured;
        public Action<int> onKicked;
        public Action onActiveSceneChangingStarted;
        public Action onActiveSceneChangingFinished;
        public Action<List<HawkLobby>> onLobbiesUpdated;

        private HawkConnection me;
        private readonly List<HawkConnection> players = new List<HawkConnection>();
        private bool bConnected;
        private bool bServer;
        private bool bOffline;
        private bool bJoinable = true;
        private HawkPublicType publicType = HawkPublicType.PUBLIC;
        private IHawkAuthenticator authenticator;
        private readonly HawkServerInformationMessage serverInformation = new HawkServerInformationMessage();
        private readonly Dictionary<string, string> serverData = new Dictionary<string, string>();

        private uint nextNetworkId = 1;
        private readonly Dictionary<uint, HawkNetworkObject> networkObjects = new Dictionary<uint, HawkNetworkObject>();
        private readonly List<HawkNetworkBehaviour> spawnedBehaviours = new List<HawkNetworkBehaviour>();
        private readonly List<HawkNetworkBehaviour> pending = new List<HawkNetworkBehaviour>();
        private bool bProcessingPending;
        private readonly Dictionary<Guid, AssetReference> networkAssets = new Dictionary<Guid, AssetReference>();
        private readonly Dictionary<Guid, GameObject> knownPrefabs = new Dictionary<Guid, GameObject>();

        /// <summary>The manager, found or made (a SteamP2PNetworkManager kept across scene loads) when first asked for.</summary>
        public static HawkNetworkManager DefaultInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindObjectOfType<HawkNetworkManager>();
                    if (instance == null)
                    {
                        GameObject go = new GameObject("HawkNetworkManager");
                        instance = go.AddComponent<SteamP2PNetworkManager>();
                        DontDestroyOnLoad(go);
                    }
                }
                return instance;
            }
        }

        public static bool InstanceExists => instance != null;

        public static void TouchInstance()
        {
            _ = DefaultInstance;
        }

        protected virtual void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
            EnsureMe();
            NetworkCoroutine.TouchInstance();
        }

        protected virtual void Update()
        {
            ProcessPending();
        }

        protected virtual void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
                HawkSceneManager.ResetState();
            }
        }

        private HawkConnection EnsureMe()
        {
            if (me == null)
            {
                string name = Environment.UserName;
                me = new HawkConnection(string.IsNullOrEmpty(name) ? "Player" : name, true);
            }
            return me;
        }

        // ---- state ----

        public bool IsConnected() => bConnected;

        public bool IsServer() => bConnected && bServer;

        public bool IsOffline() => bConnected && bOffline;

        /// <summary>Hosting needs no outside service here, so it is always available.</summary>
        public bool IsOnlineAvaliable() => true;

        public HawkConnection GetMe() => EnsureMe();

        public string GetMyPlayerName() => EnsureMe().name;

        /// <summary>The connected players: this process's own connection while connected, nobody otherwise.</summary>
        public List<HawkConnection> GetPlayers() => players;

        public void IteratePlayers(Action<HawkConnection> action)
        {
            foreach (HawkConnection player in players.ToArray())
            {
                action(player);
            }
        }

        /// <summary>True when players other than this process are connected (never, here).</summary>
        public bool HasPlayersConnected()
        {
            foreach (HawkConnection player in players)
            {
                if (!player.Me)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The network clock in milliseconds (unscaled engine time).</summary>
        public ulong GetTimestep() => (ulong)Math.Max(0.0, Math.Round(Time.unscaledTime * 1000.0));

        public HawkServerInformationMessage GetServerInformation() => serverInformation;

        // ---- starting and stopping ----

        public void SetAuthenticator(IHawkAuthenticator authenticator) => this.authenticator = authenticator;

        public virtual void HostServer(int maxPlayers)
        {
            StartLocalServer(maxPlayers, false);
        }

        /// <summary>Plays alone: a server and client in this process that nobody can join.</summary>
        public void Offline()
        {
            StartLocalServer(serverInformation.maxPlayers, true);
        }

        /// <summary>Joining another machine's game: no host is reachable, so this fails.</summary>
        public virtual void JoinServer()
        {
            if (bConnected)
            {
                Debug.LogWarning("HawkNetworkManager.JoinServer: already connected");
                return;
            }
            onJoining?.Invoke();
            onFailedToConnect?.Invoke("Could not reach the host");
            onDisconnect?.Invoke();
        }

        public void Disconnect()
        {
            if (!bConnected)
            {
                return;
            }
            bConnected = false;
            bServer = false;
            bOffline = false;
            me.IsHost = false;
            players.Clear();
            onDisconnect?.Invoke();
        }

        /// <summary>Server: drops a player (the host's own connection cannot be dropped).</summary>
        public void DisconnectPlayer(HawkConnection player, int reason)
        {
            if (!IsServer() || player == null || player.Me || !players.Remove(player))
            {
                return;
            }
            onPlayerDisconnected?.Invoke(player);
        }

        private void StartLocalServer(int maxPlayers, bool bOfflineMode)
        {
            if (bConnected)
            {
                Debug.LogWarning("HawkNetworkManager: already connected");
                return;
            }
            EnsureMe();
            bConnected = true;
            bServer = true;
            bOffline = bOfflineMode;
            me.IsHost = true;
            players.Clear();
            players.Add(me);
            serverInformation.maxPlayers = maxPlayers;
            onServerCreated?.Invoke();
            onConnect?.Invoke();
            Accept(me);
            if (!bConnected)
            {
                return;
            }
            CollectSceneBehaviours();
            ProcessPending();
        }

        /// <summary>The server lets a connection in once its authenticator (if one is set) has accepted it, its own
        /// connection included: the challenge, the client's answer and the verdict pass in-process, their bytes copied as
        /// a network would carry them. A rejected client is handed the reason, and its connection closes.</summary>
        private void Accept(HawkConnection player)
        {
            if (authenticator == null)
            {
                onPlayerAccepted?.Invoke(player);
                return;
            }
            authenticator.ServerIssueChallenge(this, player, (challenged, challenge) =>
                authenticator.ClientHandleChallenge(this, me, Copy(challenge), answer =>
                    authenticator.ServerVerifyChallengeResponse(this, challenged, Copy(answer),
                        accepted => onPlayerAccepted?.Invoke(accepted),
                        (rejected, reason) =>
                        {
                            authenticator.ClientHandleReject(this, me, Copy(reason));
                            Disconnect();
                        })));
        }

        private static ArraySegment<byte> Copy(ArraySegment<byte> data) =>
            data.Array == null ? new ArraySegment<byte>(Array.Empty<byte>()) : new ArraySegment<byte>(data.AsSpan().ToArray());

        // ---- server settings (kept; there is no lobby service to publish them to) ----

        public void SetServerData(string key, string value) => serverData[key] = value;

        public void SetServerName(string name) => serverInformation.serverName = name;

        public void SetServerVersion(string version) => serverInformation.serverVersion = version;

        public void SetPublicType(HawkPublicType publicType) => this.publicType = publicType;

        public void SetJoinable(bool bJoinable) => this.bJoinable = bJoinable;

        /// <summary>Asks for the open lobbies: none are reachable, so the list comes back empty.</summary>
        public void RequestLobbies()
        {
            onLobbiesUpdated?.Invoke(new List<HawkLobby>());
        }

        // ---- statistics: nothing crosses a network here ----

        public ulong GetTotalRecievedBytes() => 0;
        public ulong GetTotalSendBytes() => 0;
        public ulong GetTotalPacketsSent() => 0;
        public ulong GetTotalReliablePacketsSent() => 0;
        public ulong GetTotalUnreliablePacketsSent() => 0;
        public ulong GetTotalPacketsBatched() => 0;
        public ulong GetTotalReliablePacketsBatched() => 0;
        public ulong GetTotalUnreliablePacketsBatched() => 0;

        // ---- messages ----

        public void HawkSendMessage(HawkDeliveryMethod method, byte messageid, ArraySegment<byte> data, HawkConnection target)
        {
            if (target != null && target.Me)
            {
                Deliver(messageid, data);
            }
        }

        public void HawkSendMessage(HawkDeliveryMethod method, byte messageid, ArraySegment<byte> data, IEnumerable<HawkConnection> targets)
        {
            foreach (HawkConnection target in targets)
            {
                HawkSendMessage(method, messageid, data, target);
            }
        }

        /// <summary>To every player but this process (nobody here).</summary>
        public void HawkSendMessageOthers(HawkDeliveryMethod method, byte messageid, ArraySegment<byte> data)
        {
        }

        /// <summary>To the server, which is this process when it hosts.</summary>
        public void HawkSendMessageServer(HawkDeliveryMethod method, byte messageid, ArraySegment<byte> data)
        {
            if (IsServer())
            {
                Deliver(messageid, data);
            }
        }

        private void Deliver(byte messageid, ArraySegment<byte> data)
        {
            if (!bConnected)
            {
                return;
            }
            byte[] copy = data.Array == null ? Array.Empty<byte>() : data.AsSpan().ToArray();
            onMessageRecieved?.Invoke(me, messageid, new ArraySegment<byte>(copy));
        }

        // ---- network objects ----

        /// <summary>Registers network prefabs by their addressable asset GUID (a prefab's HawkNetworkBehaviour asset id).</summary>
        public void RegisterPrefabs(AssetReference[] references)
        {
            foreach (AssetReference reference in references ?? Array.Empty<AssetReference>())
            {
                if (reference != null && Guid.TryParse(reference.AssetGUID, out Guid assetId))
                {
                    networkAssets[assetId] = reference;
                }
            }
        }

        public void UnregisterPrefabs(AssetReference[] references)
        {
            foreach (AssetReference reference in references ?? Array.Empty<AssetReference>())
            {
                if (reference != null && Guid.TryParse(reference.AssetGUID, out Guid assetId))
                {
                    networkAssets.Remove(assetId);
                }
            }
        }

        public AssetReference GetNetworkAssetReference(Guid assetId) => networkAssets.TryGetValue(assetId, out AssetReference reference) ? reference : null;

        /// <summary>Server: makes an instance of <paramref name="prefab"/>, networks every HawkNetworkBehaviour in it (owned
        /// by <paramref name="owner"/>, or the server), runs their start callbacks and then hands the root behaviour to
        /// <paramref name="onComplete"/> (null if it cannot spawn).</summary>
        public void InstantiateNetworkPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete = null, Vector3? position = null, Quaternion? rotation = null, HawkConnection owner = null, bool bSendTransform = false)
        {
            if (!IsServer())
            {
                Debug.LogWarning("HawkNetworkManager.InstantiateNetworkPrefab: only a connected server spawns");
                onComplete?.Invoke(null);
                return;
            }
            if (prefab == null || prefab.GetComponentInChildren<HawkNetworkBehaviour>(true) == null)
            {
                Debug.LogError("HawkNetworkManager.InstantiateNetworkPrefab: the prefab has no HawkNetworkBehaviour");
                onComplete?.Invoke(null);
                return;
            }
            GameObject clone = Clone(prefab, position, rotation, out List<HawkNetworkBehaviour> batch);
            foreach (HawkNetworkBehaviour behaviour in batch)
            {
                Assign(behaviour, owner ?? me, false);
            }
            StartBatch(batch);
            HawkNetworkBehaviour root = clone.GetComponent<HawkNetworkBehaviour>();
            onComplete?.Invoke(root != null ? root : batch[0]);
        }

        /// <summary>Makes a copy of <paramref name="prefab"/> that is not shared over the network: its behaviours get
        /// network objects known only here (see HawkNetworkBehaviour.FakeInitialize), then <paramref name="onComplete"/>
        /// gets the root behaviour (null if the prefab has none).</summary>
        public void InstantiateNonNetworkedPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete)
        {
            InstantiateNonNetworkedPrefab(prefab, onComplete, prefab != null ? prefab.transform.position : Vector3.zero, prefab != null ? prefab.transform.rotation : Quaternion.identity);
        }

        /// <summary>As above, with the copy placed at <paramref name="position"/> and <paramref name="rotation"/>.</summary>
        public void InstantiateNonNetworkedPrefab(GameObject prefab, Action<HawkNetworkBehaviour> onComplete, Vector3 position, Quaternion rotation)
        {
            if (prefab == null || prefab.GetComponentInChildren<HawkNetworkBehaviour>(true) == null)
            {
                Debug.LogError("HawkNetworkManager.InstantiateNonNetworkedPrefab: the prefab has no HawkNetworkBehaviour");
                onComplete?.Invoke(null);
                return;
            }
            GameObject clone = Clone(prefab, position, rotation, out List<HawkNetworkBehaviour> batch);
            foreach (HawkNetworkBehaviour behaviour in batch)
            {
                AttachLocal(behaviour);
            }
            StartBatch(batch);
            HawkNetworkBehaviour root = clone.GetComponent<HawkNetworkBehaviour>();
            onComplete?.Invoke(root != null ? root : batch[0]);
        }

        public void InstantiateNonNetworkedPrefab(Guid assetId, Action<HawkNetworkBehaviour> onComplete, Vector3 position, Quaternion rotation)
        {
            InstantiateNonNetworkedPrefab(assetId, onComplete, (Vector3?)position, rotation);
        }

        private void InstantiateNonNetworkedPrefab(Guid assetId, Action<HawkNetworkBehaviour> onComplete, Vector3? position, Quaternion? rotation)
        {
            if (knownPrefabs.TryGetValue(assetId, out GameObject prefab) && prefab != null)
            {
                InstantiateNonNetworkedPrefab(prefab, onComplete, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation);
                return;
            }
            Debug.LogWarning("HawkNetworkManager.InstantiateNonNetworkedPrefab: no prefab known for asset " + assetId);
            onComplete?.Invoke(null);
        }

        /// <summary>Instantiates the prefab (its behaviours keep the prefab's asset ids) and returns the copy's behaviours,
        /// taken out of the waiting list.</summary>
        private GameObject Clone(GameObject prefab, Vector3? position, Quaternion? rotation, out List<HawkNetworkBehaviour> behaviours)
        {
            HawkNetworkBehaviour[] prefabBehaviours = prefab.GetComponentsInChildren<HawkNetworkBehaviour>(true);
            foreach (HawkNetworkBehaviour prefabBehaviour in prefabBehaviours)
            {
                knownPrefabs[prefabBehaviour.GetAssetId()] = prefabBehaviour.gameObject;
            }
            GameObject clone = position.HasValue || rotation.HasValue
                ? Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation)
                : Instantiate(prefab);
            behaviours = new List<HawkNetworkBehaviour>(clone.GetComponentsInChildren<HawkNetworkBehaviour>(true));
            for (int i = 0; i < behaviours.Count; i++)
            {
                pending.Remove(behaviours[i]);
                if (i < prefabBehaviours.Length)
                {
                    behaviours[i].CopyAssetId(prefabBehaviours[i]);
                }
            }
            return clone;
        }

        internal void FakeInitialize(HawkNetworkBehaviour behaviour)
        {
            pending.Remove(behaviour);
            AttachLocal(behaviour);
            StartBatch(new List<HawkNetworkBehaviour> { behaviour });
        }

        private void AttachLocal(HawkNetworkBehaviour behaviour)
        {
            HawkNetworkObject networkObject = new HawkNetworkObject(this, behaviour, 0, EnsureMe(), false);
            networkObject.bLocalOnly = true;
            behaviour.Attach(networkObject);
        }

        public HawkNetworkObject FindNetworkObject(uint networkId)
        {
            PurgeDestroyed();
            return networkObjects.TryGetValue(networkId, out HawkNetworkObject networkObject) ? networkObject : null;
        }

        public ICollection<HawkNetworkObject> GetNetworkObjects()
        {
            PurgeDestroyed();
            return networkObjects.Values;
        }

        /// <summary>Unregisters network objects whose behaviour was destroyed without telling the manager (a class that
        /// hides OnDestroy).</summary>
        private void PurgeDestroyed()
        {
            foreach (HawkNetworkBehaviour behaviour in spawnedBehaviours.ToArray())
            {
                if (behaviour == null)
                {
                    OnBehaviourDestroyed(behaviour);
                    behaviour.RaiseDestroyed();
                }
            }
        }

        /// <summary>Network objects announced by the server but not made here yet (none: this process is the server).</summary>
        public List<HawkNetworkObject> GetPendNetworkObjects() => new List<HawkNetworkObject>();

        /// <summary>Behaviours waiting for their network object.</summary>
        public List<HawkNetworkBehaviour> GetPendNetworkBehaviours() => pending;

        /// <summary>True when nothing is waiting to be networked.</summary>
        public bool HasFlushed() => pending.Count == 0;

        /// <summary>The round trip to the server in milliseconds: 0, the server is this process.</summary>
        public uint GetPing() => 0;

        /// <summary>Opens the platform's invite overlay: there is no platform overlay here.</summary>
        public void InviteOverlay()
        {
            Debug.Log("HawkNetworkManager.InviteOverlay: no platform overlay is available");
        }

        public HawkNetworkBehaviour FindNetworkBehaviour(uint networkId)
        {
            HawkNetworkObject networkObject = FindNetworkObject(networkId);
            return networkObject != null ? networkObject.GetNetworkBehaviour() : null;
        }

        public T FindNetworkBehaviour<T>(uint networkId) where T : HawkNetworkBehaviour => FindNetworkBehaviour(networkId) as T;

        /// <summary>Every networked behaviour (in scenes and spawned), in the order they were networked.</summary>
        public List<HawkNetworkBehaviour> GetSpawnedNetworkBehaviours()
        {
            PurgeDestroyed();
            return spawnedBehaviours;
        }

        /// <summary>True when no behaviour is waiting for its network object.</summary>
        public bool HasFinishedRegisteringNetworkObjects() => pending.Count == 0;

        /// <summary>Server: destroys each network object; with <paramref name="bDestroyGameObjects"/> false the objects'
        /// game objects are left to whoever removes them (for example a scene unload).</summary>
        public void DestroyNetworkObjectBatch(List<HawkNetworkObject> batch, bool bDestroyGameObjects)
        {
            foreach (HawkNetworkObject networkObject in batch.ToArray())
            {
                if (networkObject != null)
                {
                    DestroyNetworkObject(networkObject, bDestroyGameObjects);
                }
            }
        }

        internal void DestroyNetworkObject(HawkNetworkObject networkObject, bool bDestroyGameObject = true)
        {
            if (networkObject.bDestroyed)
            {
                return;
            }
            Unregister(networkObject);
            networkObject.GetNetworkBehaviour()?.RaiseDestroyed();
            HawkNetworkBehaviour behaviour = networkObject.GetNetworkBehaviour();
            if (bDestroyGameObject && behaviour != null)
            {
                Destroy(behaviour.gameObject);
            }
        }

        internal void AddPending(HawkNetworkBehaviour behaviour)
        {
            if (!pending.Contains(behaviour))
            {
                pending.Add(behaviour);
            }
        }

        internal void OnBehaviourDestroyed(HawkNetworkBehaviour behaviour)
        {
            pending.Remove(behaviour);
            HawkNetworkObject networkObject = behaviour.networkObject;
            if (networkObject != null && !networkObject.bDestroyed)
            {
                Unregister(networkObject);
            }
        }

        /// <summary>Adds the active behaviours that have no network object and are not waiting yet (ones whose class hides
        /// Awake); called when hosting starts and when a scene has loaded.</summary>
        internal void CollectSceneBehaviours()
        {
            foreach (HawkNetworkBehaviour behaviour in FindObjectsOfType<HawkNetworkBehaviour>())
            {
                if (behaviour.networkObject == null)
                {
                    AddPending(behaviour);
                }
            }
        }

        /// <summary>Networks the behaviours that woke since the last call (scene objects, owned by the server).</summary>
        internal void ProcessPending()
        {
            if (!bConnected || bProcessingPending)
            {
                return;
            }
            bProcessingPending = true;
            try
            {
                while (pending.Count > 0)
                {
                    List<HawkNetworkBehaviour> batch = new List<HawkNetworkBehaviour>();
                    foreach (HawkNetworkBehaviour behaviour in pending)
                    {
                        // A behaviour whose object became a prefab asset (no scene) is not networked.
                        if (behaviour != null && behaviour.networkObject == null && behaviour.gameObject.scene.IsValid())
                        {
                            batch.Add(behaviour);
                        }
                    }
                    pending.Clear();
                    foreach (HawkNetworkBehaviour behaviour in batch)
                    {
                        Assign(behaviour, me, true);
                    }
                    StartBatch(batch);
                }
            }
            finally
            {
                bProcessingPending = false;
            }
        }

        private void Assign(HawkNetworkBehaviour behaviour, HawkConnection owner, bool bSceneObject)
        {
            HawkNetworkObject networkObject = new HawkNetworkObject(this, behaviour, nextNetworkId++, owner, bSceneObject);
            networkObjects.Add(networkObject.GetNetworkID(), networkObject);
            spawnedBehaviours.Add(behaviour);
            behaviour.Attach(networkObject);
        }

        private void Unregister(HawkNetworkObject networkObject)
        {
            networkObject.bDestroyed = true;
            networkObjects.Remove(networkObject.GetNetworkID());
            spawnedBehaviours.Remove(networkObject.GetNetworkBehaviour());
            networkObject.onDestroy.Invoke(networkObject);
        }

        private static void StartBatch(List<HawkNetworkBehaviour> batch)
        {
            RunEach(batch, b => b.CallRegisterRPCs(), "RegisterRPCs");
            RunEach(batch, b => b.CallNetworkStart(), "NetworkStart");
            RunEach(batch, b => b.CallNetworkPost(), "NetworkPost");
            // The owner is given once the object has started: this process's own objects see their ownership change
            // to owned.
            RunEach(batch, b =>
            {
                if (b.networkObject.IsOwner())
                {
                    b.networkObject.ownershipChanged.Invoke(true);
                }
            }, "ownershipChanged");
        }

        private static void RunEach(List<HawkNetworkBehaviour> batch, Action<HawkNetworkBehaviour> step, string stepName)
        {
            foreach (HawkNetworkBehaviour behaviour in batch)
            {
                if (behaviour == null || behaviour.networkObject == null || behaviour.networkObject.bDestroyed)
                {
                    continue;
                }
                try
                {
                    step(behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogError(stepName + " of " + behaviour + " threw: " + e);
                }
            }
        }
    }

    /// <summary>The Steam peer-to-peer transport; without Steam it hosts in this process like the base manager.</summary>
    public class SteamP2PNetworkManager : HawkNetworkManager
    {
        /// <summary>Joins a Steam lobby (a Steamworks.Data.Lobby): no host is reachable, so this fails.</summary>
        public void JoinLobby(object lobby)
        {
            JoinServer();
        }
    }

    /// <summary>The UDP transport; no socket is opened: hosting runs in this process, joining fails.</summary>
    public class LiteNetworkManager : HawkNetworkManager
    {
        public void HostServer(int maxPlayers, ushort port)
        {
            HostServer(maxPlayers);
        }

        public void JoinServer(string address, ushort port)
        {
            JoinServer();
        }
    }
}
