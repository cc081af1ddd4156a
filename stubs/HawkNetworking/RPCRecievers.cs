// Stand-in for the HawkNetworking RPC target and delivery enums (the maker's networking library is not here).
// A target is a set of receiver groups; one that names no group (0: the default value, None, All) goes to
// everyone, as the game's callers need: default(RPCRecievers) (MountainBaseRocketTest, AncientTrialBatTrigger)
// and RPCRecievers.None (CharacterCustomize) send a server's update on to every peer, and (RPCRecievers)7
// (MoneyBag, MountainBaseLiquidMachine: server, clients and sender) pushes a server value to everyone, whose
// handler skips the server. One process is server, host, sender, a client and (usually) the owner at once, so a
// target reaches the local handler when it includes any of those and does not exclude them (a group named beside its
// exclusion counts: Others | Me is everyone else and the caller); remote peers do not exist. AllBufferedCache reaches
// only the other peers (see its entry).
using System;

namespace HawkNetworking
{
    [Flags]
    public enum RPCRecievers
    {
        // everyone: no group named
        All = 0,
        None = All,

        // building blocks
        Server = 1,                 // the server (the host: this process)
        Clients = 2,                // every client, the host's own client included
        Sender = 4,                 // the caller itself
        Owner = 8,                  // the object's owner
        RemoteClients = 16,         // clients other than this process (none here)
        Buffered = 32,              // kept for peers that join later (none can join)
        ExceptServer = 64,
        ExceptSender = 128,
        ExceptOwner = 256,

        // everyone
        ALL = All, Everyone = All, EVERYONE = All, Broadcast = All, ToAll = All, IncludeAll = All, NETWORK = All,
        Replicated = All, AllWithHost = All, IncludeHost = All, ClientsAndServer = All, ServerAndClients = All,
        AllClientsAndServer = All, ClientsAndHost = All, ServerPlus = All, AllPlayersIncludingSender = All,
        ClientsInclusive = All, ClientsIncludingSelf = All, ClientsIncludingLocal = All, AndSelf = All,
        TargetAll = All, TargetAllClient = All,
        AllBuffered = All | Buffered, AllClientsBuffered = AllBuffered,
        ReplicatedBuffered = AllBuffered, Buffer = Buffered,

        // the server
        SERVER = Server, Host = Server, Authority = Server, Auth = Server, ServerOnly_TargetedClients = Server,
        ServerAndOthers = Server | RemoteClients,

        // every client (the host's client is one)
        AllClients = Clients, ClientsAll = Clients, ToAllClients = Clients, ClientOnly = Clients, ClientsOnly = Clients,
        ServerToClients = Clients, AllTrackingClients = Clients, Observers = Clients, InRange = Clients,
        ToClientsNetworkObjects = Clients, ToAllClientsNetworkObjects = Clients,
        TargetClient = Clients, Target = Clients, TargetClientAndAllPlayerCharacters = Clients,
        GrabbingClients = Clients,

        // clients but not the server (the host is the server: nobody here)
        AllExceptServer = Clients | ExceptServer, ClientsExcludingServer = AllExceptServer, NonServer = AllExceptServer,
        NotHost = AllExceptServer, EveryoneExceptServer = AllExceptServer,

        // the other peers in the object's chunk (nobody here): its two callers, FerrisWheel and FakeTVFrames, apply
        // the state on the server themselves, and the wheel's handler sends it again (it would call itself without end)
        EveryoneInChunk = RemoteClients,

        // everyone but the caller (nobody here)
        Others = All | RemoteClients | ExceptSender, OTHERS = Others, EveryoneElse = Others, NotLocal = Others,
        AllExceptSender = Others, AllButSender = Others, AllExcludingSender = Others, AllExcludingSelf = Others,
        ToClientNotSelf = Others, ClientsExcludingLocal = Others, OtherClients = Others, OthersInScope = Others,
        OthersNoBufferedCache = Others, ServerExcludingSender = Server | ExceptSender, JoiningUsers = RemoteClients | Buffered,
        OthersBuffered = Others | Buffered,
        // the other peers and those who join later: WorldDynamicObject's replacement notice. The server has already
        // hidden the original when its own copy would arrive, and the handler skips a hidden original; delivered at
        // once in this one process it would find the original still showing and replace it again, without end.
        AllBufferedCache = OthersBuffered,

        // the caller
        Me = Sender, Local = Sender, LocalClient = Sender, LocalClientOnly = Sender,
        LocalAndOthers = Sender | RemoteClients, LocalAndAllWhoPingedThis = Sender | RemoteClients,

        // the owner
        Owners = Owner, OwnerOrServer = Owner | Server, OwnerAndServer = Owner | Server, ServerAndOwner = Owner | Server,
        TargetAndServer = Owner | Server,

        // everyone but the owner
        NotOwner = All | ExceptOwner, NonOwner = NotOwner, AllButOwner = NotOwner, AllExcludingOwner = NotOwner,
        EveryoneExceptOwner = NotOwner, NotClientOwner = NotOwner, NotLocalOwner = NotOwner,
    }

    /// <summary>Server-side names for RPC targets.</summary>
    public static class ServerSendTo
    {
        public const RPCRecievers All = RPCRecievers.All;
        public const RPCRecievers Others = RPCRecievers.Others;
        public const RPCRecievers LocalPlayers = RPCRecievers.Me;
    }

    public enum HawkDeliveryMethod
    {
        Unreliable,
        Reliable,
        ReliableOrdered,
        ReliableSequenced
    }

    public enum HawkPublicType
    {
        PUBLIC,
        FRIENDS,
        PRIVATE,
        Public = PUBLIC,
        SteamFriendsOnly = FRIENDS
    }

    public enum HawkSocketError
    {
        None,
        ServerDisconnected,
        AddressBan,
        ConnectionFailed
    }

    /// <summary>Rotation compression levels; the stand-in keeps rotations exact whatever the level.</summary>
    public enum NetworkCrusherCompression : byte
    {
        None = 0,
        BITS_9 = 9,
        BITS_10 = 10,
        BITS_12 = 12,
        BITS_16 = 16
    }
}
