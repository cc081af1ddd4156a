// Stand-in for UnityEngine.Application (the engine is not here): a Linux player that is playing; its data folders
// are under the working directory ("GameData"), or under the folder that the GAME_DATA_PATH environment variable
// names; Quit sends OnApplicationQuit and sets Engine.QuitRequested, which ends the start's loop.
using System;
using System.IO;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isConsolePlatform => false;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Fixed values in this stub; Unity returns the product name and version set in the
        /// project's player settings.
        /// </summary>
        public static string productName => "Game";
        public static string version => "1.0";
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

        static string Root
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
                return Path.GetFullPath(string.IsNullOrEmpty(env) ? Path.Combine(Directory.GetCurrentDirectory(), "GameData") : env);
            }
        }

        public static string dataPath => Root;
        public static string persistentDataPath => Folder("Persistent");

        static string Folder(string name)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public static void Quit() => Quit(0);

        /// <summary>
        /// The exit code is ignored here; Unity hands it to the process as its exit code on the
        /// platforms that support one.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (Engine.QuitRequested)
                return;
            Engine.SendApplicationQuit();
            quitting?.Invoke();
            PlayerPrefs.Save();
            Engine.QuitRequested = true;
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }
    }

    public enum RuntimePlatform
    {
        Android = 11,
        LinuxPlayer = 13
    }

    public enum ThreadPriority { BelowNormal = 1, High = 4 }
}
