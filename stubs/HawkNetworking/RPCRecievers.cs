// Stand-in for the HawkNetworking RPC target and delivery enums (the maker's networking library is not here).
// A target is a set of receiver groups, and a peer receives the call when it is in any of them (Server | Others:
// the server and every peer but the caller). The game's server is always a player's host: its server and client
// halves are one peer, so every peer is a client, the host included, and a peer gets one copy however many of its
// groups are named. The caller is in every group that names it: it receives its own call to All, Clients or Server
// when it is the host. A target naming no group (0: the default, None) goes to everyone. Buffered calls are kept
// for peers that join later (none can join here); JoiningUsers reaches only those.
using System;

namespace HawkNetworking
{
    [Flags]
    public enum RPCRecievers
    {
        // the groups
        None = 0,
        Server = 1,                 // the server (the host)
        Clients = 2,                // every peer: the host is a client too
        Me = 4,                     // the caller
        Owner = 8,                  // the object's owner
        RemoteClients = 16,         // every peer but the host
        Others = 32,                // every peer but the caller
        NotOwner = 64,              // every peer but the object's owner
        ServerExcludingSender = 128, // the server, unless it is the caller
        Buffer = 256,               // kept for peers that join later, as well as sent now
        JoiningUsers = 512 | Buffer, // only the peers that join later

        // everyone
        All = Server | Clients, ALL = All, Everyone = All, EVERYONE = All, Broadcast = All, ToAll = All, IncludeAll = All,
        NETWORK = All, Replicated = All, AllWithHost = All, IncludeHost = All, ClientsAndServer = All, ServerAndClients = All,
        AllClientsAndServer = All, ClientsAndHost = All, ServerPlus = All, TargetAll = All,
        EveryoneInChunk = All,      // everyone with the object's chunk: the host holds every chunk it serves
        AllPlayersIncludingSender = All | Me, AndSelf = All | Me, LocalAndOthers = Me | Others,
        AllBuffered = All | Buffer, AllClientsBuffered = Clients | Buffer, ReplicatedBuffered = AllBuffered,
        AllBufferedCache = AllBuffered,

        // the server
        SERVER = Server, Host = Server, Authority = Server, Auth = Server,
        ServerAndOthers = Server | Others,

        // the clients
        AllClients = Clients, ClientsAll = Clients, ToAllClients = Clients, ClientOnly = Clients, ClientsOnly = Clients,
        ServerToClients = Clients, ServerOnly_TargetedClients = Clients, TargetAllClient = Clients, TargetClient = Clients,
        Target = Clients, TargetClientAndAllPlayerCharacters = Clients, GrabbingClients = Clients,
        ToClientsNetworkObjects = Clients, ToAllClientsNetworkObjects = Clients,
        AllTrackingClients = Clients, Observers = Clients, InRange = Clients, // the clients near the object
        ClientsInclusive = Clients | Me, ClientsIncludingSelf = Clients | Me, ClientsIncludingLocal = Clients | Me,

        // every peer but the host
        AllExceptServer = RemoteClients, ClientsExcludingServer = RemoteClients, NonServer = RemoteClients,
        NotHost = RemoteClients, EveryoneExceptServer = RemoteClients,

        // every peer but the caller
        OTHERS = Others, EveryoneElse = Others, NotLocal = Others, AllExceptSender = Others, AllButSender = Others,
        AllExcludingSender = Others, AllExcludingSelf = Others, ToClientNotSelf = Others, ClientsExcludingLocal = Others,
        OtherClients = Others, OthersInScope = Others, OthersNoBufferedCache = Others, OthersBuffered = Others | Buffer,

        // the caller
        Local = Me, LocalClient = Me, LocalClientOnly = Me,
        LocalAndAllWhoPingedThis = Me | RemoteClients,

        // the owner
        Owners = Owner, OwnerOrServer = Owner | Server, OwnerAndServer = Owner | Server, ServerAndOwner = Owner | Server,
        TargetAndServer = Owner | Server,

        // every peer but the owner
        NonOwner = NotOwner, AllButOwner = NotOwner, AllExcludingOwner = NotOwner, EveryoneExceptOwner = NotOwner,
        NotClientOwner = NotOwner, NotLocalOwner = NotOwner,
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
        Public = PUBLIC,
        SteamFriendsOnly = FRIENDS
    }

    public enum HawkSocketError
    {
        ServerDisconnected = 1,
        AddressBan = 2
    }

    /// <summary>Rotation compression levels; the stand-in keeps rotations exact whatever the level.</summary>
    public enum NetworkCrusherCompression : byte
    {
        BITS_9 = 9,
        BITS_10 = 10
    }
}
