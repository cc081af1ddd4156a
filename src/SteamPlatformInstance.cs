/*
 * Adds Steam startup and shutdown to the platform singleton. Initialize first maps Rewired
 * players. Then, if no Steam client is running, it either quits so Steam can relaunch the app, or
 * it starts the client and handles a lobby join passed on the command line. Cleanup shuts the
 * client down when the live instance is destroyed.
 */
using UnityEngine;
using Steamworks;
using Steamworks.Data;
using System;

public class SteamPlatformInstance : PlatformInstance
{
    private const int AppID = 0;

    #region Steamworks

    protected override void Initialize()
    {
        base.Initialize();

        if (!SteamClient.IsValid)
        {
            try
            {
                if (SteamClient.RestartAppIfNecessary((uint)AppID))
                {
                    Application.Quit();
                    return;
                }

                SteamClient.Init((uint)AppID, true);
                Debug.Log("SteamClient Initalized");

                InitializeArgs();
            }
            catch (System.Exception e)
            {
                // Any failure is only logged, and the game keeps running without Steam.
                Debug.LogError("SteamManager failed " + e.ToString());
                return;
            }
        }
    }

    private void InitializeArgs()
    {
        string[] args = System.Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // The argument after +connect_lobby is parsed as a numeric Steam lobby id and handed
            // to the Steam network manager, if one exists.
            if (args[i] == "+connect_lobby")
            {
                SteamId steamID = Convert.ToUInt64(args[i + 1]);
                var networkManager = WobblyNetworkManager.Instance as WobblyNetworkManagerSteam;
                if (networkManager)
                {
                    networkManager.OnSteamJoinRequested(new Lobby(steamID), steamID);
                }
            }
        }
    }

    protected override void Cleanup()
    {
        base.Cleanup();
        SteamClient.Shutdown();
    }

    #endregion Steamworks
}
