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

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_Values != null)
                    return s_Values;
                s_Values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                {
                    try
                    {
                        var stored = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(FilePath));
                        foreach (var entry in stored)
                        {
                            string v = entry.Value[1];
                            s_Values[entry.Key] = entry.Value[0] switch
                            {
                                "int" => int.Parse(v, CultureInfo.InvariantCulture),
                                "float" => float.Parse(v, CultureInfo.InvariantCulture),
                                _ => v,
                            };
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message);
                    }
                }
                return s_Values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);
        public static void DeleteAll() => Values.Clear();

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
