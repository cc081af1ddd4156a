// Stand-in for Steamworks.SteamFriends (Steam is not here): no overlay to open; lobby invites never arrive.
using System;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested
        {
            add { }
            remove { }
        }

        public static void OpenWebOverlay(string url, bool modal = false)
        {
        }

        /// <summary>No Steam client runs here, so nothing is shown to friends.</summary>
        public static bool SetRichPresence(string key, string value) => false;
    }
}
