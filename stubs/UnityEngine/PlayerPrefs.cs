// Stand-in for UnityEngine.PlayerPrefs (the engine is not here): values held in memory and written by Save (and on
// Application.Quit) to PlayerPrefs.json in Application.persistentDataPath, read back from there on first use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        static Dictionary<string, object> s_Values;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        public static void Save()
        {
            if (s_Values == null)
                return;
            var stored = new Dictionary<string, string[]>();
            foreach (var entry in s_Values)
            {
                stored[entry.Key] = entry.Value switch
                {
                    int i => new[] { "int", i.ToString(CultureInfo.InvariantCulture) },
                    float f => new[] { "float", f.ToString("R", CultureInfo.InvariantCulture) },
                    _ => new[] { "string", (string)entry.Value },
                };
            }
            File.WriteAllText(FilePath, JsonSerializer.Serialize(stored));
        }

        internal static void ClearCache() => s_Values = null;
    }
}
