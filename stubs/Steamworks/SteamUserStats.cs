// Stand-in for Steamworks.SteamUserStats (Steam is not here): no user, so no achievements and no stats; a request for
// them is refused and the received event never fires.
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public static class SteamUserStats
    {
        public static event Action<SteamId, Result> OnUserStatsReceived
        {
            add { }
            remove { }
        }

        public static IEnumerable<Achievement> Achievements => Array.Empty<Achievement>();

        public static bool RequestCurrentStats()
        {
            return false;
        }
    }
}
