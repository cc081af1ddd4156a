using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// What the tests share: a fresh engine world and an empty data folder per test, the exceptions the game logs (as
/// Unity does, messages and coroutines log them instead of throwing), serialized fields set as a scene or prefab
/// would, and a hosted local player.
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly List<string> exceptions = new List<string>();

    /// <summary>
    /// The test's own data folder (GAME_DATA_PATH: the stand-in's Application.dataPath, persistentDataPath and the
    /// PlayerPrefs file under it), empty as a first start finds it; deleted when the test ends.
    /// </summary>
    protected string DataPath { get; } = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string previousDataPath = Environment.GetEnvironmentVariable("GAME_DATA_PATH");

    protected GameTest()
    {
        Engine.Reset();
        Environment.SetEnvironmentVariable("GAME_DATA_PATH", DataPath);
        Application.logMessageReceived += OnLog;
        // The platform instance marks the application as quitting when it is destroyed (in the game only at quit);
        // the engine's reset destroys it, so a new process's flag is put back for the next one to be made.
        typeof(PlatformInstance).GetField("bApplicationQuitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        // The save manager's static events would still hold an earlier test's listeners; a new process starts with none.
        SaveGameManager.onApplySettings = null;
        SaveGameManager.onPreSave = null;
        // Nor does it remember which save slot an earlier test's local players picked.
        ((System.Collections.IDictionary)typeof(LocalPlayerManager).GetField("LocalPlayerPlayerSelect", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        // Random draws repeat from run to run.
        UnityEngine.Random.InitState(1);
    }

    public virtual void Dispose()
    {
        // The reset destroys what the test left, and the game's teardown may still write its settings or saves: it
        // runs while GAME_DATA_PATH still names the test's folder, before that folder is deleted.
        Engine.Reset();
        Application.logMessageReceived -= OnLog;
        Environment.SetEnvironmentVariable("GAME_DATA_PATH", previousDataPath);
        if (Directory.Exists(DataPath))
            Directory.Delete(DataPath, true);
    }

    private void OnLog(string condition, string stackTrace, LogType type)
    {
        if (type == LogType.Exception)
            exceptions.Add(condition + "\n" + stackTrace);
    }

    /// <summary>Sets a field declared on the object's type or one of its bases, as the inspector would.</summary>
    public static void Set(object target, string field, object value) => target.Set(field, value);

    /// <summary>Reads a field declared on the object's type or one of its bases.</summary>
    public static T Get<T>(object target, string field)
    {
        for (Type type = target.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo info = type.GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (info != null)
                return (T)info.GetValue(target);
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    /// <summary>A scene object: components added and serialized fields set before it wakes.</summary>
    public static T Add<T>(string name, params (string field, object value)[] fields) where T : Component
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(component, field, value);
        go.SetActive(true);
        return component;
    }

    /// <summary>
    /// The start as the program runs it (start/: Program.Boot registers the prefabs and scenes and opens MainMenu),
    /// a second later: MainMenu loaded and the early access prompt showing (the main menu shows once it is closed).
    /// The prompt shows once a process (a static flag that outlives the engine reset), so a new process's flag is put
    /// back first.
    /// </summary>
    protected static void BootToMainMenu()
    {
        typeof(UIMainMenu).GetField("bEarlyAccessShown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        Program.Boot();
        Engine.Step(60);
    }

    /// <summary>
    /// The host's first local player, with the save slot that the slot menu would have loaded (the save files
    /// themselves are read only for a signed-in Steam user, so the test begins behind that check).
    /// </summary>
    public static PlayerController HostPlayer(int money)
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        new GameObject("GameInstance").AddComponent<GameInstance>();
        new GameObject("LocalPlayerManager").AddComponent<LocalPlayerManager>();
        new GameObject("Loading-Canvas").AddComponent<UILoadingCanvas>();
        new GameObject("MusicManager").AddComponent<MusicManager>();
        new GameObject("RewardManager").AddComponent<RewardManager>();

        SavePlayerPersistentData save = new SavePlayerPersistentData();
        save.PostLoad();
        save.MiscData.money = money;
        SaveSlotInfoData slot = new SaveSlotInfoData { lastSelectedPlayerSlot = 0 };
        slot.playerPersistentDatas[0] = save;
        slot.playerSettingsData[0] = new SavePlayerSettingsData();
        Set(slot, "bLoaded", true);
        Set(SaveGameManager.Instance, "activeSlotInfoData", slot);

        GameObject go = new GameObject("PlayerController");
        go.SetActive(false);
        PlayerController player = go.AddComponent<PlayerController>();
        go.AddComponent<PlayerControllerEmployment>();
        go.SetActive(true);
        Engine.Step(1);
        player.SetLocalPlayerid(0);
        Engine.Step(1);
        return player;
    }
}
