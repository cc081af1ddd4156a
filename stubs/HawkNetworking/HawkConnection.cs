// Stand-in for HawkNetworking.HawkConnection, HawkRPCInfo, HawkLobby and IHawkAuthenticator (the maker's
// networking library is not here). The only connection that exists is this process's own (the host's).
using System;
using System.Collections.Generic;

namespace HawkNetworking
{
    public class HawkConnection
    {
        private static ulong nextId = 1;

        internal HawkConnection(string name, bool bMe)
        {
            id = nextId++;
            this.name = name;
            Me = bMe;
        }

        public readonly ulong id;
        public readonly string name;

        public string Name => name;

        /// <summary>True for this process's own connection.</summary>
        public bool Me { get; }

        /// <summary>True for the connection of the process that runs the server.</summary>
        public bool IsHost { get; internal set; }

        public override string ToString() => name + " (" + id + ")";
    }

    /// <summary>Who sent an RPC.</summary>
    public struct HawkRPCInfo
    {
        public HawkConnection sender;

        public HawkRPCInfo(HawkConnection sender) => this.sender = sender;
    }

    /// <summary>A lobby found by HawkNetworkManager.RequestLobbies (none can be found here: no server is reachable).</summary>
    public class HawkLobby
    {
        private readonly HawkNetworkManager manager;
        private readonly Dictionary<string, string> data;

        internal HawkLobby(HawkNetworkManager manager, Dictionary<string, string> data)
        {
            this.manager = manager;
            this.data = data;
        }

        public string GetData(string key) => data.TryGetValue(key, out string value) ? value : "";

        public string GetLobbyName() => GetData("name");

        public string GetLobbyVersion() => GetData("version");

        public void Join()
        {
            if (manager)
            {
                manager.JoinServer();
            }
        }
    }

    /// <summary>Checks joining players: here only the host's own connection joins, and is checked as any other.</summary>
    public interface IHawkAuthenticator
    {
        void ServerIssueChallenge(HawkNetworkManager networkManager, HawkConnection player, Action<HawkConnection, ArraySegment<byte>> issueChallenge);
        void ClientHandleChallenge(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> data, Action<ArraySegment<byte>> handleChallenge);
        void ServerVerifyChallengeResponse(HawkNetworkManager networkManager, HawkConnection player, ArraySegment<byte> data, Action<HawkConnection> authUser, Action<HawkConnection, ArraySegment<byte>> rejectUser);
        void ClientHandleReject(HawkNetworkManager networkManager, HawkConnection server, ArraySegment<byte> rejectReason);
    }
}
