/*
 * Relays arcade gamemode phase changes and scoreboard visibility from the server to every client
 * over RPCs. A server-side caller uses one of the ServerOn.../ServerShow/HideScoreboard methods,
 * each of which does nothing off the server and otherwise serializes its message and sends it to
 * all clients. On a client, the matching registered handler reads the byte payload, deserializes
 * it and, for phase changes, passes it to a virtual OnClientOn... hook for subclasses. Scoreboard
 * RPCs go straight to the UIArcadeCanvas singleton instead. RegisterRPCs has to run before any
 * send, because it fills in the RPC id fields.
 */
using HawkNetworking;

public abstract class BaseArcadePlayerController : PlayerController
{
    /// <summary>
    /// RPC ids returned by RegisterRPC. They stay at their default until RegisterRPCs runs, and
    /// each Server... method sends with the id of its matching client handler.
    /// </summary>
    private byte RPC_CLIENT_ON_WAITINGFORPLAYERS;
    private byte RPC_CLIENT_ON_MATCH_STARTED;
    private byte RPC_CLIENT_ON_ROUND_STARTED;
    private byte RPC_CLIENT_ON_GAME;
    private byte RPC_CLIENT_ON_ROUND_ENDED;
    private byte RPC_CLIENT_ON_MATCH_ENDED;
    private byte RPC_CLIENT_SHOW_SCOREBOARD;
    private byte RPC_CLIENT_HIDE_SCOREBOARD;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        // The base class registers its RPCs before these eight.
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_WAITINGFORPLAYERS = networkObject.RegisterRPC(ClientOnWaitingForPlayers);
        RPC_CLIENT_ON_MATCH_STARTED = networkObject.RegisterRPC(ClientOnMatchStarted);
        RPC_CLIENT_ON_ROUND_STARTED = networkObject.RegisterRPC(ClientOnRoundStarted);
        RPC_CLIENT_ON_GAME = networkObject.RegisterRPC(ClientOnGame);
        RPC_CLIENT_ON_ROUND_ENDED = networkObject.RegisterRPC(ClientOnRoundEnded);
        RPC_CLIENT_ON_MATCH_ENDED = networkObject.RegisterRPC(ClientOnMatchEnded);
        RPC_CLIENT_SHOW_SCOREBOARD = networkObject.RegisterRPC(ClientShowScoreboard);
        RPC_CLIENT_HIDE_SCOREBOARD = networkObject.RegisterRPC(ClientHideScoreboard);
    }

    /// <summary>
    /// Empty hooks that a subclass overrides as needed. Each one receives a message that has
    /// already been deserialized and is non-null.
    /// </summary>
    protected virtual void OnClientOnWaitingForPlayers(ArcadeGamemodeStateChanged stateChanged) { }
    protected virtual void OnClientOnMatchStarted(ArcadeGamemodeStateChanged stateChanged) { }
    protected virtual void OnClientOnRoundStarted(ArcadeGamemodeStateChanged stateChanged) { }
    protected virtual void OnClientOnGame(ArcadeGamemodeStateChanged stateChanged) { }
    protected virtual void OnClientOnRoundEnded(ArcadeGamemodeStateChanged stateChanged) { }
    protected virtual void OnClientOnMatchEnded(ArcadeGamemodeStateChanged stateChanged) { }

    void ClientOnWaitingForPlayers(HawkNetReader reader, HawkRPCInfo info)
    {
        // The 'as' cast gives null when the deserialized object is not an
        // ArcadeGamemodeStateChanged. In that case the hook is skipped without any error, so an
        // override of GetArcadeGamemodeStateChangedType must return that type or a subclass.
        ArcadeGamemodeStateChanged deserializedMes = SerializerDeserializerExtensions.Deserialize(reader.ReadBytesAndSize(), GetArcadeGamemodeStateChangedType()) as ArcadeGamemodeStateChanged;
        if (deserializedMes != null)
            OnClientOnWaitingForPlayers(deserializedMes);
    }

    void ClientOnMatchStarted(HawkNetReader reader, HawkRPCInfo info)
    {
        ArcadeGamemodeStateChanged deserializedMes = SerializerDeserializerExtensions.Deserialize(reader.ReadBytesAndSize(), GetArcadeGamemodeStateChangedType()) as ArcadeGamemodeStateChanged;
        if (deserializedMes != null)
            OnClientOnMatchStarted(deserializedMes);
    }

    void ClientOnRoundStarted(HawkNetReader reader, HawkRPCInfo info)
    {
        ArcadeGamemodeStateChanged deserializedMes = SerializerDeserializerExtensions.Deserialize(reader.ReadBytesAndSize(), GetArcadeGamemodeStateChangedType()) as ArcadeGamemodeStateChanged;
        if (deserializedMes != null)
            OnClientOnRoundStarted(deserializedMes);
    }

    void ClientOnGame(HawkNetReader reader, HawkRPCInfo info)
    {
        ArcadeGamemodeStateChanged deserializedMes = SerializerDeserializerExtensions.Deserialize(reader.ReadBytesAndSize(), GetArcadeGamemodeStateChangedType()) as ArcadeGamemodeStateChanged;
        if (deserializedMes != null)
            OnClientOnGame(deserializedMes);
    }

    void ClientOnRoundEnded(HawkNetReader reader, HawkRPCInfo info)
    {
        ArcadeGamemodeStateChanged deserializedMes = SerializerDeserializerExtensions.Deserialize(reader.ReadBytesAndSize(), GetArcadeGamemodeStateChangedType()) as ArcadeGamemodeStateChanged;
        if (deserializedMes != null)
            OnClientOnRoundEnded(deserializedMes);
    }

    void ClientOnMatchEnded(HawkNetReader reader, HawkRPCInfo info)
    {
        ArcadeGamemodeStateChanged deserializedMes = SerializerDeserializerExtensions.Deserialize(reader.ReadBytesAndSize(), GetArcadeGamemodeStateChangedType()) as ArcadeGamemodeStateChanged;
        if (deserializedMes != null)
            OnClientOnMatchEnded(deserializedMes);
    }

    void ClientShowScoreboard(HawkNetReader reader, HawkRPCInfo info)
    {
        // Uses the generic overload with a fixed type, so GetArcadeGamemodeStateChangedType has no
        // effect on scoreboard messages.
        ArcadeScoreboardResults scoreboardResults = SerializerDeserializerExtensions.Deserialize<ArcadeScoreboardResults>(reader.ReadBytesAndSize());
        if(scoreboardResults != null)
        {
            UIArcadeCanvas arcadeCanvas = UnitySingleton<UIArcadeCanvas>.Instance;
            // Unity-object truthiness, so a missing or destroyed canvas skips the call.
            if (arcadeCanvas)
                arcadeCanvas.ShowScoreboard(scoreboardResults);
        }
    }

    /// <summary>
    /// This RPC carries no payload, so the reader is never used.
    /// </summary>
    void ClientHideScoreboard(HawkNetReader reader, HawkRPCInfo info)
    {
        UIArcadeCanvas arcadeCanvas = UnitySingleton<UIArcadeCanvas>.Instance;
        if (arcadeCanvas)
            arcadeCanvas.HideScoreboard();
    }

    public void ServerOnWaitingForPlayers(ArcadeGamemodeStateChanged stateChanged)
    {
        // Calls made on a client return here. Only the server broadcasts, and it sends to
        // RPCRecievers.AllClients.
        if (!networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_ON_WAITINGFORPLAYERS, RPCRecievers.AllClients, stateChanged.SerializeNonAlloc());
    }

    public void ServerOnMatchStarted(ArcadeGamemodeStateChanged stateChanged)
    {
        if (!networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_ON_MATCH_STARTED, RPCRecievers.AllClients, stateChanged.SerializeNonAlloc());
    }

    public void ServerOnRoundStarted(ArcadeGamemodeStateChanged stateChanged)
    {
        if (!networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_ON_ROUND_STARTED, RPCRecievers.AllClients, stateChanged.SerializeNonAlloc());
    }

    public void ServerOnGame(ArcadeGamemodeStateChanged stateChanged)
    {
        if (!networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_ON_GAME, RPCRecievers.AllClients, stateChanged.SerializeNonAlloc());
    }

    public void ServerOnMatchEnded(ArcadeGamemodeStateChanged stateChanged)
    {
        if (!networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_ON_MATCH_ENDED, RPCRecievers.AllClients, stateChanged.SerializeNonAlloc());
    }

    public void ServerOnRoundEnded(ArcadeGamemodeStateChanged stateChanged)
    {
        if (!networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_ON_ROUND_ENDED, RPCRecievers.AllClients, stateChanged.SerializeNonAlloc());
    }

    public void ServerShowScoreboard(ArcadeScoreboardResults scoreboardResults)
    {
        if (!networkObject.IsServer())
            return;

        // Serializes the results object as given; ClientShowScoreboard reads it back as
        // ArcadeScoreboardResults.
        networkObject.SendRPC(RPC_CLIENT_SHOW_SCOREBOARD, RPCRecievers.AllClients, scoreboardResults.SerializeNonAlloc());
    }

    public void ServerHideScoreboard()
    {
        if (!networkObject.IsServer())
            return;

        // Sent with no arguments, which matches ClientHideScoreboard reading nothing.
        networkObject.SendRPC(RPC_CLIENT_HIDE_SCOREBOARD, RPCRecievers.AllClients);
    }

    /// <summary>
    /// Subclasses override this to have clients deserialize phase messages as a derived type. The
    /// server serializes whatever object it is handed, so the type returned here needs to match
    /// what the server sends.
    /// </summary>
    protected virtual System.Type GetArcadeGamemodeStateChangedType()
    {
        return typeof(ArcadeGamemodeStateChanged);
    }
}
