// Stand-in for Steamworks.SteamClient (Steam is not here): this machine runs no Steam client, so the client is never
// valid, Init throws as the real one does when Steam isn't running, and no restart through Steam is asked for.
using System;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid => false;
        public static AppId AppId => default;
        public static SteamId SteamId => default;

        public static bool RestartAppIfNecessary(uint appid)
        {
            return false;
        }

        public static void Init(uint appid, bool asyncCallbacks = true)
        {
            throw new Exception("Steam client initialisation failed: Steam is not running on this machine.");
        }

        public static void Shutdown()
        {
        }
    }
}
