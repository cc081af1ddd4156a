using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// What the tests share: a fresh engine world and an empty data folder per test, the exceptions (as Unity does,
/// messages and coroutines log them instead of throwing) and errors the game logs, scene objects and prefabs built as
/// a scene or the editor would (serialized fields set, network prefabs registered), the start booted to its main menu
/// with the pointer's button clicks, and a hosted local player from the start's prefabs (with its character and
/// further local players).
/// </summary>
public abstract class GameTest : IDisposable
{
    protected readonly List<string> exceptions = new List<string>(), errors = new List<string>();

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
        // Nor is the day/night cycle still working out a clock text that an earlier test's world ended before it came back.
        typeof(DayNightCycle).GetField("bUpdatingTimeString", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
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
        else if (type == LogType.Error)
            errors.Add(condition);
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

    /// <summary>A child object of parent, placed at localPosition in the parent's space.</summary>
    protected static Transform Child(GameObject parent, string name, Vector3 localPosition = default)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// A network prefab: built by build inside an inactive holder (as an asset never wakes), registered as a resource
    /// under its asset id (which takes it out of the holder) and with the network manager, so the network can spawn it.
    /// </summary>
    protected static GameObject RegisteredPrefab(string name, Action<GameObject> build)
    {
        GameObject holder = new GameObject(name + " prefab");
        holder.SetActive(false);
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        build(go);
        string assetId = go.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw();
        Engine.AddResource(assetId, go);
        HawkNetworkManager.DefaultInstance.RegisterPrefabs(new[] { new AssetReference(assetId) });
        return go;
    }

    /// <summary>A money reward of this many coins, as a mission's or job's reward list holds one.</summary>
    protected static RewardMoneyData MoneyReward(int money)
    {
        RewardMoneyData reward = ScriptableObject.CreateInstance<RewardMoneyData>();
        Set(reward, "money", money);
        return reward;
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

    /// <summary>Clicks the showing button with this label (its name, or a text in it) under root (anywhere when null),
    /// as the pointer does, then lets half a second pass.</summary>
    protected static void PressButton(string label, Component root = null)
    {
        Button[] buttons = root ? root.GetComponentsInChildren<Button>() : UnityEngine.Object.FindObjectsOfType<Button>();
        Button button = buttons.FirstOrDefault(b => b.gameObject.activeInHierarchy
            && (b.name == label || b.GetComponentsInChildren<Text>().Any(t => t.text == label)
                || b.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text == label)));
        Assert.True(button, "no button " + label);
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Engine.Step(30);
    }

    /// <summary>
    /// The host's first local player, with the save slot that the slot menu would have loaded (the save files
    /// themselves are read only for a signed-in Steam user, so the test begins behind that check), and the reward
    /// manager that a gamemode spawns, from the start's prefab.
    /// </summary>
    public static PlayerController HostPlayer(int money)
    {
        GameObject rewardManager = StartPrefab("Game/Prefabs/Manager/RewardManager.prefab");
        HawkNetworkManager.DefaultInstance.HostServer(4);
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        new GameObject("GameInstance").AddComponent<GameInstance>();
        new GameObject("LocalPlayerManager").AddComponent<LocalPlayerManager>();
        new GameObject("Loading-Canvas").AddComponent<UILoadingCanvas>();
        new GameObject("MusicManager").AddComponent<MusicManager>();
        UnityEngine.Object.Instantiate(rewardManager);

        SavePlayerPersistentData save = new SavePlayerPersistentData();
        save.PostLoad();
        save.MiscData.money = money;
        SaveSlotInfoData slot = new SaveSlotInfoData { lastSelectedPlayerSlot = 0 };
        slot.playerPersistentDatas[0] = save;
        slot.playerSettingsData[0] = new SavePlayerSettingsData();
        Set(slot, "bLoaded", true);
        Set(SaveGameManager.Instance, "activeSlotInfoData", slot);

        return LocalPlayer(0, "PlayerController");
    }

    /// <summary>
    /// A local player of the host, as LocalPlayerManager adds one who joins on the same machine: a player controller
    /// from the start's prefab that wakes, then takes its local player id (named "PlayerController id" unless named).
    /// </summary>
    protected static PlayerController LocalPlayer(int localId, string name = null)
    {
        PlayerController player = UnityEngine.Object.Instantiate(StartPrefab("Game/Prefabs/Player/Controllers/PlayerController.prefab"))
            .GetComponent<PlayerController>();
        player.name = name ?? "PlayerController " + localId;
        Engine.Step(1);
        player.SetLocalPlayerid(localId);
        Engine.Step(1);
        return player;
    }

    /// <summary>The start's player character prefab.</summary>
    protected static PlayerCharacter CharacterPrefab() =>
        StartPrefab("Game/Prefabs/Player/Characters/PlayerCharacter.prefab").GetComponent<PlayerCharacter>();

    /// <summary>
    /// The host's player (HostPlayer) with the character the gamemode would spawn for it from the start's prefab, and
    /// the gameplay camera made for it, half a second on.
    /// </summary>
    protected static PlayerController HostPlayerWithCharacter(int money = 0)
    {
        PlayerController player = HostPlayer(money);
        player.ServerSpawnPlayerCharacter(CharacterPrefab());
        Engine.Step(30);
        return player;
    }

    /// <summary>A prefab of the start (Prefabs.Register registers them first unless the test has registered, and
    /// perhaps changed, them itself).</summary>
    protected static GameObject StartPrefab(string address)
    {
        if (!Resources.Load<GameObject>(address))
            Prefabs.Register();
        return Resources.Load<GameObject>(address);
    }
}
