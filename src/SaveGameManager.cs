/*
 * Abstract singleton MonoBehaviour that owns the loaded settings, the save info and the active
 * save slot. It drives loading, automatic saving and the loading prompt, and the subclass does the
 * file work. InstanceRaw creates the component on first use. LoadAll loads graphics, options and
 * save info, and the save info callback then loads or creates the last used slot. Update saves
 * every five minutes or when forced. SaveAll is rate limited, requires LoadAll first, and writes
 * settings, save info, the active slot and then the subclass hook. Update also shows the loading
 * prompt until the active slot is loaded.
 */
using System;
using Steamworks;
using UnityEngine;

[DisallowMultipleComponent]
public abstract class SaveGameManager : MonoBehaviour
{
    private static SaveGameManager _Instance;
    protected static bool bApplicationQuit = false;
    /// <summary>
    /// Set on quit so InstanceRaw stops creating a new manager during shutdown.
    /// </summary>
    private static bool bApplicationQuitting = false;

    private const float SaveIntervalSeconds = 300; // 5 minutes
    /// <summary>
    /// Valid slot numbers run from 1 to this value; 0 and below are rejected everywhere.
    /// </summary>
    public const int Max_Save_Slots = 5;

    public abstract void DeleteDirectory(string path, Action onComplete);
    public abstract void Save<T>(T file, string fileName, string path, bool bFriendly = true) where T : ISaveGame;
    public abstract void Load<T>(Action<T> onLoadedFile, string fileName, string path, bool bFriendly = true, bool bCreateIfNotAvaliable = true) where T : ISaveGame, new();

    protected const string FILE_TYPE = ".sav";
    protected const string SETTINGS_PATH = "/Settings/";
    public const string SAVE_PATH = "/GameSaves/";

    /// <summary>
    /// Null if the singleton is not a ComputerSaveGameManager.
    /// </summary>
    public static ComputerSaveGameManager Instance
    {
        get
        {
            return InstanceRaw as ComputerSaveGameManager;
        }
    }

    public static SaveGameManager InstanceRaw
    {
        get
        {
            if (_Instance == null && !bApplicationQuitting)
            {
                if (_Instance == null)
                {
                    GameObject manager = new GameObject(ManagerType.Name);
                    DontDestroyOnLoad(manager);

                    // Created on its own GameObject that survives scene loads, and registered here
                    // before the caller gets it back.
                    _Instance = manager.AddComponent(ManagerType) as SaveGameManager;
                }
            }

            return _Instance;
        }
    }

    public static bool InstanceExists
    {
        get
        {
            return _Instance != null;
        }
    }

    static System.Type ManagerType = typeof(ComputerSaveGameManager);

    /// <summary>
    /// Reading the property is enough to create the manager.
    /// </summary>
    public static void TouchInstance()
    {
        _ = Instance;
    }

    public static System.Action onApplySettings;
    public static System.Action onPreSave;

    protected SaveSlotInfoData activeSlotInfoData;
    protected SaveOptionsData optionData;
    protected SaveGraphicsData graphicsData;
    protected SaveInfoData saveInfoData;

    protected virtual void Awake()
    {
        if (_Instance != null && _Instance != this)
        {
            // Only the first manager is kept, and later copies destroy themselves.
            Destroy(gameObject);
            return;
        }
        _Instance = this;
        // Starts the autosave timer, so the first timed save happens five minutes after Awake.
        saveTime = Time.time;
    }

    protected virtual void OnDestroy()
    {
        // Goes through SaveAll's checks, so a save made under five seconds earlier, or no prior
        // LoadAll, means nothing is written.
        SaveAll();
    }

    protected virtual void OnEnable()
    {

    }

    protected virtual void OnDisable()
    {
    }

    protected virtual void OnApplicationQuit()
    {
        bApplicationQuitting = true;
    }

    /// <summary>
    /// Time of the last save attempt; used by both the autosave interval and the five-second rate
    /// limit.
    /// </summary>
    float saveTime;
    bool bForceSaveNextFrame = false;
    /// <summary>
    /// Set by LoadAll and checked by SaveAll.
    /// </summary>
    bool bLoaded = false;

    protected virtual void Update()
    {
        AutoSaveUpdate();

        if (!promptsCanvas)
        {
            promptsCanvas = UIPromptsCanvas.GetRawInstance();
            if (!promptsCanvas)
            {
                UIPromptsCanvas.TouchInstanceAsync(null);
                // The prompt logic waits until the canvas exists; autosave has already run this
                // frame.
                return;
            }
        }
        else
        {
            // The loading prompt stays visible until the active slot is loaded, unless a sign-in
            // prompt is showing.
            if (HasLoadedActiveSlot() || UIPromptsCanvas.Instance.IsShowingSignInPrompt())
            {
                promptsCanvas.HideLoadingSaveDataPrompt();
            }
            else
            {
                promptsCanvas.ShowLoadingSaveDataPrompt();
            }
        }
    }

    private void AutoSaveUpdate()
    {
        // For example, a save at 100 s triggers the next timed save at 400 s or later. A forced
        // save skips the wait on the next Update.
        if (Time.time - saveTime >= SaveIntervalSeconds || bForceSaveNextFrame)
        {
            SaveAll();
            // Cleared after SaveAll, so it also bypasses the rate limit inside that call.
            bForceSaveNextFrame = false;
        }
    }

    public virtual void LoadAll()
    {
        if (!IsValid())
            return;

        Debug.Log("Loading game");

        // Load calls each callback synchronously in the desktop subclass, so bLoaded is set after
        // all three have run there.
        Load<SaveGraphicsData>(OnLoadGraphics, "Graphics", SETTINGS_PATH, true, true);
        Load<SaveOptionsData>(OnLoadOptionData, "Options", SETTINGS_PATH, true, true);

        Load<SaveInfoData>(OnLoadSaveInfoData, "SaveInfo", SAVE_PATH, true, true);
        bLoaded = true;
    }

    public void ForceSaveNextFrame()
    {
        bForceSaveNextFrame = true;
    }

    public virtual void SaveAll()
    {
        //Rate limit saves to one every 5 seconds
        if (Time.time - saveTime < 5 && !bForceSaveNextFrame)
            return;

        if (!IsValid())
            return;

        if (!bLoaded)
        {
            Debug.LogError("You must load before saving");
            return;
        }

        // Updated before any file is written, so a failed save still counts toward the rate limit.
        saveTime = Time.time;

        if(onPreSave != null)
        {
            onPreSave();
        }

        Debug.Log("Saving game");
        Save<SaveGraphicsData>(graphicsData, "Graphics", SETTINGS_PATH);
        Save<SaveOptionsData>(optionData, "Options", SETTINGS_PATH);

        Save<SaveInfoData>(saveInfoData, "SaveInfo", SAVE_PATH);
        // Saving the slot comes after the settings and save info. OnSaveAll runs last, so subclass
        // work such as backups sees all the written files.
        SaveActiveSlot();
        OnSaveAll();
    }

    protected virtual void OnSaveAll()
    {
    }

    public void SaveActiveSlot()
    {
        SaveSlot(activeSlotInfoData);
    }

    protected void SaveSlot(SaveSlotInfoData infoData)
    {
        if(infoData != null)
        {
            int saveSlot = infoData.GetSaveSlot();
            // Same 1 to Max_Save_Slots range as everywhere else.
            if (saveSlot <= 0 || saveSlot > Max_Save_Slots)
            {
                Debug.LogError("Save slot not set ot out of range: " + saveSlot);
                return;
            }

            // -1 means no player slot is chosen, and such a slot is never written.
            if(infoData.lastSelectedPlayerSlot == -1)
            {
                Debug.LogWarning("Last Selected Player Slot not set - Not Saving!");
                return;
            }

            infoData.Save_Internal();

            // Slot data is written in binary to SaveSlot_<n>/SlotInfo.sav inside the save folder.
            Save<SaveSlotInfoData>(infoData, "SlotInfo", SAVE_PATH + "SaveSlot_" + infoData.GetSaveSlot() + "/", false);
        }
    }

    /// <summary>
    /// Reuses an already loaded slot by calling the hook at once; otherwise the hook runs when
    /// Load_Internal completes.
    /// </summary>
    protected void SetActiveSlot(SaveSlotInfoData saveSlotInfoData)
    {
        activeSlotInfoData = saveSlotInfoData;

        if (activeSlotInfoData.IsLoaded())
        {
            OnActiveSlotLoaded(activeSlotInfoData);
        }
        else
        {
            activeSlotInfoData.Load_Internal(OnActiveSlotLoaded);
        }
    }

    public void SetActiveSlot(Action<SaveSlotInfoData> onActiveSlotSet, int saveSlot)
    {
        if(activeSlotInfoData != null)
        {
            // Clearing first makes HasLoadedActiveSlot false, so Update shows the loading prompt
            // while the new slot loads.
            activeSlotInfoData = null;
        }

        LoadOrCreateSlot((slot) =>
        {
            activeSlotInfoData = slot;
            // Records the slot as last used before its contents load.
            OnActiveSlotChanged(activeSlotInfoData);
            slot.Load_Internal(onActiveSlotSet);
        }, saveSlot);
    }

    void OnActiveSlotChanged(SaveSlotInfoData activeSlotInfoData)
    {
        if (saveInfoData != null)
        {
            int saveSlot = activeSlotInfoData.GetSaveSlot();
            if (saveSlot <= 0 || saveSlot > Max_Save_Slots)
            {
                Debug.LogError("Something has gone wrong, active slot is out of range");
                return;
            }

            // Changes only the in-memory record; it reaches disk with the next SaveAll.
            saveInfoData.lastLoadedSlot = saveSlot;
        }
    }

    public void LoadSlot(Action<SaveSlotInfoData> onSlotLoaded, int saveSlot)
    {
        LoadSlot_Internal(onSlotLoaded, saveSlot, false);
    }

    public void LoadOrCreateSlot(Action<SaveSlotInfoData> onSlotLoaded, int saveSlot)
    {
        LoadSlot_Internal(onSlotLoaded, saveSlot, true);
    }

    /// <summary>
    /// Requires save info to be loaded. An out-of-range slot reports null to the callback.
    /// Otherwise the slot file is read, created when allowed, and stamped with the requested slot
    /// number.
    /// </summary>
    protected void LoadSlot_Internal(Action<SaveSlotInfoData> onSlotLoaded, int saveSlot, bool bCreateIfNotAvaliable)
    {
        if (saveInfoData == null)
        {
            Debug.LogError("SaveInfo must be loaded");
            return;
        }

        if(saveSlot <= 0 || saveSlot > Max_Save_Slots)
        {
            Debug.LogError("Save slot is out of range");
            if (onSlotLoaded != null)
            {
                onSlotLoaded(null);
            }
            return;
        }

        Load(
            
            (SaveSlotInfoData file) =>
            {
                if(file!=null)
                {
                    if(file.lastSelectedPlayerSlot == -1)
                    {
                        // An unset player slot becomes 0, so SaveSlot will not refuse to write
                        // this slot later.
                        file.lastSelectedPlayerSlot = 0;
                    }
                    file.SetSaveSlot(saveSlot);
                }
                if(onSlotLoaded != null)
                    onSlotLoaded(file);

            },
            "SlotInfo", SAVE_PATH + "SaveSlot_" + saveSlot + "/", false, bCreateIfNotAvaliable);
    }

    public void DeleteSlot(int saveSlot, Action onComplete)
    {
        DeleteDirectory(SAVE_PATH + "SaveSlot_" + saveSlot + "/", onComplete);
    }

    /// <summary>
    /// Pushes the stored graphics and option values back into the engine through PostLoad, then
    /// notifies listeners.
    /// </summary>
    public void ApplyAllSettings()
    {
        if (graphicsData != null)
        {
            graphicsData.PostLoad();
        }

        if (optionData != null)
        {
            optionData.PostLoad();
        }

        if(onApplySettings != null)
        {
            onApplySettings();
        }

        UILoadingCanvas.Instance.ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(this, false);
    }

    protected void OnLoadGraphics(SaveGraphicsData save)
    {
        graphicsData = save;
        ApplyAllSettings();
    }

    protected void OnLoadOptionData(SaveOptionsData save)
    {
        optionData = save;

        if (optionData != null)
        {
            // PostLoad runs here and once more inside ApplyAllSettings.
            optionData.PostLoad();
        }

        ApplyAllSettings();
    }

    protected void OnLoadSaveInfoData(SaveInfoData save)
    {
        saveInfoData = save;

        // Reopens the slot used last. The save info is never null here because LoadAll loads it
        // with creation enabled.
        SetActiveSlot(OnActiveSlotLoaded, save.lastLoadedSlot);
    }

    protected virtual void OnActiveSlotLoaded(SaveSlotInfoData saveSlotInfoData)
    {
        if(onLastSelectedPlayerPersistentDataLoaded != null)
        {
            onLastSelectedPlayerPersistentDataLoaded(saveSlotInfoData.GetLastSelectedPlayerPersistentData());
        }
    }

    /// <summary>
    /// Resets options, graphics and every player's settings in the active slot and applies them.
    /// The files change only at the next SaveAll.
    /// </summary>
    public void DefaultOptions()
    {
        optionData = new SaveOptionsData();
        optionData.Default();

        graphicsData = new SaveGraphicsData();
        graphicsData.Default();

        if (activeSlotInfoData != null)
        {
            if (activeSlotInfoData.playerSettingsData != null)
            {
                for (int i = 0; i < activeSlotInfoData.playerSettingsData.Length; i++)
                {
                    if (activeSlotInfoData.playerSettingsData[i] != null)
                    {
                        activeSlotInfoData.playerSettingsData[i].Default();
                    }
                }
            }
        }

        ApplyAllSettings();
    }

    /// <summary>
    /// Drives the loading prompt in Update.
    /// </summary>
    public bool HasLoadedActiveSlot()
    {
        return activeSlotInfoData != null && activeSlotInfoData.IsLoaded();
    }

    public Action<SavePlayerPersistentData> onLastSelectedPlayerPersistentDataLoaded;

    public SavePlayerPersistentData GetLastSelectedPlayerPersistentData()
    {
        if(activeSlotInfoData != null)
        {
            return activeSlotInfoData.GetLastSelectedPlayerPersistentData();
        }

        return null;
    }

    public void SetLastSelectedPlayerPersistentData(int lastSelectedPlayerSlot)
    {
        if (activeSlotInfoData != null)
        {
            activeSlotInfoData.lastSelectedPlayerSlot = lastSelectedPlayerSlot;
        }
    }

    public int GetLastSelectedPlayerSlot()
    {
        if (activeSlotInfoData != null)
        {
            return activeSlotInfoData.lastSelectedPlayerSlot;
        }

        // 0 is returned when no slot is active, the same value new slots get.
        return 0;
    }

    public SavePlayerPersistentData GetPlayerPersistentData(int slotIndex)
    {
        if(activeSlotInfoData != null)
        {
            return activeSlotInfoData.GetPlayerPersistentData(slotIndex);
        }

        return null;
    }

    public SavePlayerSettingsData GetPlayerSettingsData(int slotIndex)
    {
        if (activeSlotInfoData != null)
        {
            return activeSlotInfoData.GetPlayerSettingsData(slotIndex);
        }

        return null;
    }

    public SaveSlotInfoData GetActiveSlotData()
    {
        if(activeSlotInfoData == null)
        {
            return null;
        }

        return activeSlotInfoData;
    }

    public SaveMissionData GetSaveMissionData()
    {
        if (activeSlotInfoData == null)
        {
            return null;
        }

        return activeSlotInfoData.missionData;
    }

    public SaveGraphicsData GetGraphicsData()
    {
        return graphicsData;
    }

    public SaveOptionsData GetOptionsData()
    {
        return optionData;
    }

    public SaveInfoData GetSaveInfoData()
    {
        return saveInfoData;
    }

    public SaveStatsData GetStatsData()
    {
        // Unlike the other getters, this one needs an active slot to be set.
        return activeSlotInfoData.statsData;
    }

    public virtual string GetUserPath()
    {
        // Used when the subclass has no user-specific folder.
        return "/DEVELOPER/";
    }

    public string GetPersistentSavePath()
    {
        return Application.persistentDataPath + "/Save/";
    }

    public string GetFullSavePath()
    {
        // The parts are joined as they are, giving persistentDataPath + "/Save/" + user folder.
        string UserPath = GetUserPath();
        if (UserPath != null)
        {
            return GetPersistentSavePath() + GetUserPath();
        }

        return null;
    }

    /// <summary>
    /// Subclasses can veto LoadAll and SaveAll by returning false.
    /// </summary>
    public virtual bool IsValid()
    {
        return true;
    }

    /// <summary>
    /// Cached by Update so the prompt canvas is looked up only until it is found.
    /// </summary>
    UIPromptsCanvas promptsCanvas;
}
