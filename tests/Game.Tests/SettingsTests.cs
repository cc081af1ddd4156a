/*
 * Drives the save manager, and the code that reads its data, through the same entry points the
 * game uses. Options are changed on the manager's own data objects. ApplyAllSettings then pushes
 * them into Unity's quality settings, the gameplay camera, the FMOD buses and VCAs, and player
 * components; for physics precision one frame is enough. The save tests swap in a backend that
 * records file writes, step simulated time to check the autosave and save spacing, seed a saved
 * world by calling private save manager methods through reflection, and drive the main menu by
 * clicking buttons found by their label. Dispose puts the quality settings back after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FMODUnity;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Settings, saving and tools: applying the options (graphics, audio, controls, physics precision), the autosave, the
/// save slot menu, player stats, the achievement queue and the developer tools.
/// </summary>
public class SettingsTests : GameTest
{
    /// <summary>
    /// The initializer runs when the test object is built, before the test body changes anything,
    /// so these are the values Dispose writes back; quality settings are global and would otherwise
    /// carry into the next test.
    /// </summary>
    readonly (int, int, ShadowQuality, ShadowResolution) quality =
        (QualitySettings.GetQualityLevel(), QualitySettings.vSyncCount, QualitySettings.shadows, QualitySettings.shadowResolution);

    public override void Dispose()
    {
        base.Dispose();
        (int level, int vSync, ShadowQuality shadows, ShadowResolution resolution) = quality;
        QualitySettings.SetQualityLevel(level);
        QualitySettings.vSyncCount = vSync;
        QualitySettings.shadows = shadows;
        QualitySettings.shadowResolution = resolution;
        // The screen mode is not in the captured tuple, so it is set to a fixed 1920×1080
        // full-screen window at 60 Hz instead of being restored.
        Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, 60);
    }

    /// <summary>The save manager's default options (applying them shows the loading canvas, a resources prefab).</summary>
    static SaveGameManager Defaults()
    {
        // The loading canvas is registered at the resource path that applying the options loads.
        // It stays inactive while UILoadingCanvas is added, so that component does not start on an
        // unfinished object.
        GameObject loading = new GameObject("Loading-Canvas");
        loading.SetActive(false);
        loading.AddComponent<UILoadingCanvas>();
        Engine.AddResource("Prefabs/UI/Loading-Canvas", loading);
        loading.SetActive(true);
        // After this call the tests edit the objects that GetGraphicsData and the other getters
        // return, then apply. That works because the getters hand out the manager's own instances.
        SaveGameManager.Instance.DefaultOptions();
        return SaveGameManager.Instance;
    }

    /// <summary>The gameplay camera as its prefab holds it: layer 8 drawn to 500 m scaled by the render distance,
    /// layer 9 to the camera's maximum, and the CTAA script beside the post-processing.</summary>
    static GameplayCamera Camera()
    {
        // The scaled layer's distance is multiplied by the applied render distance: with 0.4 it
        // ends at 500 × 0.4 = 200 m. The second layer has no distance set here.
        GameplayCameraLayerCullingData culling = ScriptableObject.CreateInstance<GameplayCameraLayerCullingData>();
        CameraCullingLayer scaled = new CameraCullingLayer { distance = 500f, bUseRenderDistance = true };
        scaled.layer.Set(8);
        CameraCullingLayer far = new CameraCullingLayer();
        far.layer.Set(9);
        Set(culling, "cullingLayers", new[] { scaled, far });
        GameObject go = new GameObject("GameplayCamera");
        // Built inactive so the camera, CTAA_PC and the culling data are all present before
        // GameplayCamera's Awake and OnEnable run on activation.
        go.SetActive(false);
        go.AddComponent<UnityEngine.Camera>();
        go.AddComponent<CTAA_PC>();
        Set(go.AddComponent<GameplayCamera>(), "cameraCullingData", culling);
        go.SetActive(true);
        return go.GetComponent<GameplayCamera>();
    }

    // ---------------------------------------------------------------- applying the options

    [Fact]
    public void ApplyingSettingsPutsTheSavedGraphicsIntoTheQualitySettingsAndTheGameplayCamera()
    {
        SaveGraphicsData graphics = Defaults().GetGraphicsData();
        GameplayCamera camera = Camera();
        graphics.qualityLevel = 2;
        graphics.vSync = 0;
        graphics.shadows = ShadowQuality.HardOnly;
        graphics.shadowResolution = ShadowResolution.Low;
        // 0.2 does not survive applying: the assertions below expect 0.4, and the scaled camera
        // layer follows the raised value.
        graphics.renderDistance = 0.2f;
        graphics.bOcclusionCulling = false;
        graphics.bAllowHDR = false;

        SaveGameManager.Instance.ApplyAllSettings();

        Assert.Equal((2, 0, ShadowQuality.HardOnly, ShadowResolution.Low),
            (QualitySettings.GetQualityLevel(), QualitySettings.vSyncCount, QualitySettings.shadows, QualitySettings.shadowResolution));
        Assert.Equal(0.4f, graphics.renderDistance);
        Camera view = camera.GetCamera();
        // 500 m × 0.4 = 200 m, compared to three decimal places to allow for float rounding.
        Assert.Equal(200f, view.layerCullDistances[8], 3);
        // The unscaled layer gets 3000 m whatever the render distance.
        Assert.Equal(3000f, view.layerCullDistances[9]);
        Assert.False(view.useOcclusionCulling);
        Assert.False(view.allowHDR);
        Assert.Empty(exceptions);
    }

    // CTAA has no mode of its own in the post-processing stack: the layer runs TAA under the CTAA script.
    [Theory]
    [InlineData(WobblyAntialiasing.CinematicTemporalAntialiasing, PostProcessLayer.Antialiasing.TemporalAntialiasing, true)]
    [InlineData(WobblyAntialiasing.SubpixelMorphologicalAntialiasing, PostProcessLayer.Antialiasing.SubpixelMorphologicalAntialiasing, false)]
    public void AntialiasingChoiceSetsTheCamerasPostProcessLayerAndTheCtaaScript(WobblyAntialiasing choice, PostProcessLayer.Antialiasing mode, bool bCtaa)
    {
        SaveGraphicsData graphics = Defaults().GetGraphicsData();
        GameplayCamera camera = Camera();
        graphics.antialiasingMode = choice;
        // The SMAA quality is asserted in both cases, so it is written to the post-processing
        // layer even when TAA is the active mode.
        graphics.smaaQuality = SubpixelMorphologicalAntialiasing.Quality.Low;

        SaveGameManager.Instance.ApplyAllSettings();

        PostProcessLayer layer = camera.GetComponent<PostProcessLayer>();
        Assert.Equal(mode, layer.antialiasingMode);
        Assert.Equal(SubpixelMorphologicalAntialiasing.Quality.Low, layer.subpixelMorphologicalAntialiasing.quality);
        // CTAA_PC is enabled only for the CTAA choice; with SMAA it ends disabled.
        Assert.Equal(bCtaa, camera.GetComponent<CTAA_PC>().enabled);
    }

    [Fact]
    public void ApplyingSettingsSetsTheMasterBusAndEachVolumeGroup()
    {
        SaveOptionsData options = Defaults().GetOptionsData();
        // Every volume gets a different value, so a volume written to the wrong group fails the
        // comparison.
        options.MasterVolume = 0.9f;
        options.MusicVolume = 0.8f;
        options.SFXVolume = 0.7f;
        options.EnvironmentalMusic = 0.6f;
        options.PetsVolume = 0.5f;
        options.VehiclesVolume = 0.4f;

        SaveGameManager.Instance.ApplyAllSettings();

        // Master goes to a bus; the other five go to VCAs named by SaveOptionsData's constants,
        // which are read back in the order the options were set above.
        RuntimeManager.GetBus(SaveOptionsData.BUS_Master).getVolume(out float master, out _);
        Assert.Equal(0.9f, master);
        string[] groups = { SaveOptionsData.VCA_Music, SaveOptionsData.VCA_Sfx, SaveOptionsData.VCA_EnvironmentalMusic, SaveOptionsData.VCA_Pets, SaveOptionsData.VCA_Vehicles };
        Assert.Equal(new[] { 0.8f, 0.7f, 0.6f, 0.5f, 0.4f }, groups.Select(x =>
        {
            RuntimeManager.GetVCA(x).getVolume(out float volume, out _);
            return volume;
        }));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CameraLookIsScaledByThePlayersSensitivityAndInvertedWhenTheirSettingsSaySo()
    {
        PlayerController player = HostPlayer(0);
        SavePlayerSettingsData settings = player.GetPlayerSettings();
        settings.sensitivity = 0.5f;
        settings.bLookInvertY = true;
        GameplayCamera camera = Camera();
        // The camera reads the look axes and the settings of the player it is assigned to.
        camera.AssignPlayerController(player);
        Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
        input.SetAxis("LookDeltaX", 1f);
        input.SetAxis("LookDeltaY", 1f);
        // One frame lets the camera sample the axes set above.
        Engine.Step(1);

        // The expected values are built from the input's own relative reading, so only the scaling
        // is checked: X is 0.5 × look and Y, inverted, is −0.5 × look. Both axes were set to 1, so
        // the X reading stands for Y as well.
        float look = input.GetAxisRelative("LookDeltaX", 50f);
        Assert.True(look > 0f);
        Assert.Equal(0.5f * look, camera.GetAxisDeltaX(), 5);
        Assert.Equal(-0.5f * look, camera.GetAxisDeltaY(), 5);
    }

    [Fact]
    public void EasyGrabFollowsThePlayersSettingOnceApplied()
    {
        PlayerController player = HostPlayer(0);
        PlayerControllerSettings settings = player.GetComponent<PlayerControllerSettings>();
        // Easy grab is on before any settings are applied.
        Assert.True(settings.IsEasyGrabEnabled());

        // Only the settings of the player's selected save slot are changed, so applying has to
        // find the player's settings through that slot.
        Defaults().GetPlayerSettingsData(player.GetPlayerSaveSelectedSlot()).bUseEasyGrab = false;
        SaveGameManager.Instance.ApplyAllSettings();

        Assert.False(settings.IsEasyGrabEnabled());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PhysicsPrecisionOptionSetsThePhysicsStepWhileHosting()
    {
        // The server is hosted for four players first, and the input manager and GameInstance are
        // created next to it.
        HawkNetworkManager.DefaultInstance.HostServer(4);
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        new GameObject("GameInstance").AddComponent<GameInstance>();
        SaveOptionsData options = Defaults().GetOptionsData();

        options.physicsPrecision = PhysicsPrecisionMode.Low;
        // No apply call is made: one frame is enough for the changed option to reach Time. Low
        // gives a fixed step of 0.08 / 3.6 ≈ 0.0222 s, and the maximum step is twice that.
        Engine.Step(1);
        Assert.Equal(0.08f / 3.6f, Time.fixedDeltaTime, 6);
        Assert.Equal(2f * 0.08f / 3.6f, Time.maximumDeltaTime, 6);

        options.physicsPrecision = PhysicsPrecisionMode.High;
        Engine.Step(1);
        // High gives the 60 Hz step of about 0.0167 s, again with twice that as the maximum.
        Assert.Equal(1f / 60f, Time.fixedDeltaTime, 6);
        Assert.Equal(2f / 60f, Time.maximumDeltaTime, 6);
    }

    // ---------------------------------------------------------------- autosave

    /// <summary>
    /// A save backend of the test's own in place of the computer's, which reads and writes only for a signed-in Steam
    /// user: it keeps the names of the files the manager hands it to write and has none to read.
    /// </summary>
    class SignedInSaves : SaveGameManager
    {
        public readonly List<string> saved = new List<string>();

        /// <summary>
        /// Only the file name is kept and the disk is never touched, so the list's order is the
        /// order in which the manager writes its files.
        /// </summary>
        public override void Save<T>(T file, string fileName, string path, bool bFriendly = true) => saved.Add(fileName);

        public override void Load<T>(Action<T> onLoadedFile, string fileName, string path, bool bFriendly = true, bool bCreateIfNotAvaliable = true)
        {
        }

        /// <summary>
        /// Reports completion at once without deleting anything.
        /// </summary>
        public override void DeleteDirectory(string path, Action onComplete) => onComplete?.Invoke();
    }

    /// <summary>
    /// The three files one full save writes, in the order it writes them.
    /// </summary>
    static readonly string[] SaveAllFiles = { "Graphics", "Options", "SaveInfo" };

    [Fact]
    public void AutosaveEveryFiveMinutesSavesTheGameAndShowsTheSavingIconForThreeSeconds()
    {
        SignedInSaves saves = new GameObject("SaveGameManager").AddComponent<SignedInSaves>();
        // The load comes first because saves are refused until a load has run (see the next test).
        saves.LoadAll();
        RectTransform icon = new GameObject("Saving").AddComponent<RectTransform>();
        // The constant canvas gets the icon as its saving transform; the icon starts hidden.
        Add<UIConstantCanvas>("Constant-Canvas", ("savingTransform", icon));
        Assert.False(icon.gameObject.activeSelf);

        // 299 s at 60 frames a second is one second short of the five-minute interval, so nothing
        // has been written yet.
        Engine.Step(60 * 299);
        Assert.Empty(saves.saved);
        // 90 more frames pass the 300 s mark, and exactly one full save is recorded.
        Engine.Step(90);
        Assert.Equal(SaveAllFiles, saves.saved);
        Assert.True(icon.gameObject.activeSelf);

        // Three seconds later the icon is hidden again and there has been no second save.
        Engine.Step(60 * 3);
        Assert.False(icon.gameObject.activeSelf);
        Assert.Equal(SaveAllFiles, saves.saved);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SavesWaitForTheLoadAndFiveSecondsAfterTheLastUnlessForced()
    {
        SignedInSaves saves = new GameObject("SaveGameManager").AddComponent<SignedInSaves>();
        // Six seconds pass first, so the five-second spacing cannot be what blocks this save; it
        // is refused because no load has run.
        Engine.Step(60 * 6);
        saves.SaveAll();
        Assert.Empty(saves.saved);

        saves.LoadAll();
        // The second SaveAll comes within five seconds of the first and is dropped, so the files
        // appear once.
        saves.SaveAll();
        saves.SaveAll();
        Assert.Equal(SaveAllFiles, saves.saved);

        // Forcing skips the five-second wait, so the next frame writes the three files again.
        saves.ForceSaveNextFrame();
        Engine.Step(1);
        Assert.Equal(SaveAllFiles.Concat(SaveAllFiles), saves.saved);
    }

    [Fact]
    public void OptionsSavedByAnOlderVersionLoadAsTheDefaults()
    {
        SaveGameManager manager = SaveGameManager.Instance;
        // Written as version 0 with values that differ from the defaults; reading back has to
        // discard them.
        manager.Save(new SaveOptionsData { version = 0, MusicVolume = 0.2f, bShowDroneCam = false, bShowPetNames = false }, "Options", "/Settings/");

        SaveOptionsData loaded = null;
        // The assertions come straight after Load, so the callback must have run by the time Load
        // returns.
        manager.Load<SaveOptionsData>(x => loaded = x, "Options", "/Settings/");

        // The defaults that replace the old data: music at full volume, and both the drone cam and
        // pet names shown.
        Assert.Equal(1f, loaded.MusicVolume);
        Assert.True(loaded.bShowDroneCam);
        Assert.True(loaded.bShowPetNames);
    }

    // ---------------------------------------------------------------- the save slot menu

    /// <summary>
    /// The start as the program runs it, past the early access prompt, with a world saved in slot 2 and the save info
    /// that a signed-in start's load leaves (the save files are read only for a signed-in Steam user).
    /// </summary>
    static SaveSlotInfoData BootWithASavedWorld(int money)
    {
        BootToMainMenu();
        // Slot 2 with player slot 0 picked passes the checks SaveSlot makes (see the theory
        // further down).
        SaveSlotInfoData world = new SaveSlotInfoData { lastSelectedPlayerSlot = 0, missionData = new SaveMissionData() };
        world.SetSaveSlot(2);
        world.missionData.Complete(Guid.Parse(Scenes.TutorialMissionId));
        SavePlayerPersistentData player = new SavePlayerPersistentData();
        // PostLoad runs on the fresh data before its parts are used, as the other tests do with
        // new player data.
        player.PostLoad();
        player.MiscData.money = money;
        world.playerPersistentDatas[0] = player;
        // SaveSlot and OnLoadSaveInfoData are private, so they are reached through Invoke.
        Invoke(SaveGameManager.Instance, "SaveSlot", world);
        SaveInfoData info = new SaveInfoData();
        info.Default();
        Invoke(SaveGameManager.Instance, "OnLoadSaveInfoData", info);
        Press("Ok");
        return world;
    }

    /// <summary>
    /// The method is looked up on SaveGameManager itself, so a subclass instance still works as the
    /// target. An unknown name makes GetMethod return null, and the call then throws.
    /// </summary>
    static void Invoke(object target, string method, params object[] arguments) =>
        typeof(SaveGameManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);

    /// <summary>The showing buttons with this label: their name or a text of their own (not one of a button inside them).</summary>
    static IEnumerable<Button> Showing(string label) => UnityEngine.Object.FindObjectsOfType<Button>().Where(b => b.gameObject.activeInHierarchy
        && (b.name == label || b.GetComponentsInChildren<Graphic>().Any(t => t.GetComponentInParent<Button>() == b
            && (t is Text text && text.text == label || t is TMP_Text tmp && tmp.text == label))));

    /// <summary>Clicks the first showing button with this label (its text or its name), then lets half a second pass.</summary>
    static void Press(string label)
    {
        // FirstOrDefault gives null when no such button is showing, and the assertion message
        // names the missing label.
        Button button = Showing(label).FirstOrDefault();
        Assert.True(button, "no button " + label);
        // The click goes through the pointer-click handler, the route a mouse click takes to a
        // Button.
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        // 30 frames at 60 a second.
        Engine.Step(30);
    }

    [Fact]
    public void ContinuingASavedWorldPlaysItWithTheSavedPlayer()
    {
        SaveSlotInfoData saved = BootWithASavedWorld(4321);
        Press("Play");
        Press("Solo");
        // Five world slots with one taken by World 2 leave four New Game buttons; the delete test
        // counts five once the world is gone.
        Assert.Equal(4, Showing("New Game").Count());
        Button world = Showing("World 2").Single();
        // The World 2 button's Date child shows the saved world's dateTime exactly as stored.
        Assert.Equal(saved.dateTime, world.transform.Find("Date").GetComponent<TMP_Text>().text);

        Press("World 2");
        Press("Player 1");
        // Two seconds for the island scene to load.
        Engine.Step(120);

        Assert.Equal("WobblyIsland", SceneManager.GetActiveScene().name);
        // Both the active slot and the save info's last loaded slot point at the continued world.
        Assert.Equal(2, SaveGameManager.Instance.GetActiveSlotData().GetSaveSlot());
        Assert.Equal(2, SaveGameManager.Instance.GetSaveInfoData().lastLoadedSlot);
        PlayerController player = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
        // The money written by BootWithASavedWorld comes back, so the player was loaded from the
        // world's player slot 0.
        Assert.Equal(4321, player.GetPlayerPersistentData().MiscData.money);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DeletingASavedWorldAsksTwiceThenRemovesItsFilesAndItsButton()
    {
        BootWithASavedWorld(0);
        // The full save path, then SAVE_PATH, then the slot's folder: the directory SaveSlot wrote
        // to.
        string folder = SaveGameManager.Instance.GetFullSavePath() + SaveGameManager.SAVE_PATH + "SaveSlot_2/";
        Press("Play");
        Press("Solo");

        Press("Delete");
        // The folder is still there after the first Yes; deleting needs a second confirmation.
        Press("Yes");
        Assert.True(Directory.Exists(folder));
        Press("Yes");

        Assert.False(Directory.Exists(folder));
        Assert.Empty(Showing("World 2"));
        // The freed slot becomes a New Game button again.
        Assert.Equal(5, Showing("New Game").Count());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AWorldsCharacterSlotThatAnotherLocalPlayerPlaysIsTintedAndCannotBePicked()
    {
        HostPlayer(0);
        // Collects each index that a slot's onPressed reports.
        var picked = new List<int>();
        UISavePlayerSlot[] slots = Enumerable.Range(0, 2).Select(i =>
        {
            UISavePlayerSlot slot = Add<UISavePlayerSlot>("Player " + (i + 1), ("inUseTint", Color.grey));
            slot.gameObject.AddComponent<Image>();
            slot.gameObject.AddComponent<Button>();
            slot.onPressed += picked.Add;
            // Slot i gets index i and no data, and is clicked straight away.
            slot.Set(i, null);
            ExecuteEvents.Execute(slot.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            return slot;
        }).ToArray();

        // With the host's player present, slot 0 is the one in use, so only slot 1's click reached
        // onPressed.
        Assert.Equal(new[] { 1 }, picked);
        // The in-use slot's image takes inUseTint; the free slot keeps Image's default white.
        Assert.Equal(Color.grey, slots[0].GetComponent<Image>().color);
        Assert.Equal(Color.white, slots[1].GetComponent<Image>().color);
    }

    [Theory]
    [InlineData(5, 0, true)]
    [InlineData(6, 0, false)]
    [InlineData(1, -1, false)]
    public void AWorldIsSavedOnlyInASlotFromOneToFiveAndWithItsPlayerPicked(int slot, int player, bool bSaved)
    {
        SaveSlotInfoData world = new SaveSlotInfoData { lastSelectedPlayerSlot = player };
        world.SetSaveSlot(slot);

        // SaveSlot is invoked directly, so only the slot and player checks inside it decide
        // whether files appear.
        Invoke(SaveGameManager.Instance, "SaveSlot", world);

        string folder = SaveGameManager.Instance.GetFullSavePath() + SaveGameManager.SAVE_PATH + "SaveSlot_" + slot + "/";
        // The two files appear together or not at all: slot 5 with player 0 is written, while slot
        // 6, and player −1, write nothing.
        Assert.Equal(bSaved, File.Exists(folder + "SlotInfo.sav"));
        Assert.Equal(bSaved, File.Exists(folder + "MissionData.sav"));
    }

    // ---------------------------------------------------------------- player stats

    /// <summary>The host's player, with the counter rewards of the static reward data: ten money when a counter's
    /// reward list has nothing left to give.</summary>
    static PlayerController PlayerWithCounterRewards()
    {
        Prefabs.Register();
        StaticRewardData rewards = ScriptableObject.CreateInstance<StaticRewardData>();
        SpecialCounterRewardData counter = ScriptableObject.CreateInstance<SpecialCounterRewardData>();
        // Both counters share one reward data with an empty list, so the fallback of ten money
        // applies.
        Set(counter, "rewards", new RewardData[0]);
        Set(rewards, "snowmanCounterRewardData", counter);
        Set(rewards, "candyCanesCounterRewardData", counter);
        // Registered at the path the static reward data is loaded from, before the player is
        // hosted.
        Engine.AddResource("Game/ScriptableObject/Data/StaticRewardData.asset", rewards);
        return HostPlayer(0);
    }

    [Fact]
    public void SnowmanKnockedDownByAThrownBallCountsForItsThrowerAndEveryTenthPaysTheCounterReward()
    {
        PlayerController player = PlayerWithCounterRewards();
        // Starting at 9, one more snowman knocked down makes the tenth.
        player.GetPlayerPersistentData().MiscData.SetWobblyStat(WobblyPlayerStat.SnowmanDestroyed, 9);
        GameObject head = new GameObject("SnowmanHead");
        head.AddComponent<StaticObject>();
        Engine.AddResource("Test/SnowmanHead", head);
        GameObject snowmanObject = new GameObject("Snowman");
        snowmanObject.AddComponent<BoxCollider>();
        Snowman snowman = snowmanObject.AddComponent<Snowman>();
        Set(snowman, "snowManHeadPrefab", head);
        Set(snowman, "snowManHead", new GameObject("Head").transform);
        GameObject ball = new GameObject("Snowball");
        // A ball moving at 5 m/s whose last grabber is the player, the one the knock-down is
        // counted for.
        ball.AddComponent<Rigidbody>().velocity = new Vector3(5f, 0f, 0f);
        ball.AddComponent<DynamicObject>().SetLastGrabber(player);
        // One frame so the new objects have started before the contact.
        Engine.Step(1);

        // BeginContact reports a collision between the ball's new sphere collider and the
        // snowman's box collider.
        Engine.BeginContact(ball.AddComponent<SphereCollider>(), snowmanObject.GetComponent<Collider>());
        Engine.Step(1);

        Assert.False(snowmanObject.activeSelf);
        // 9 + 1 = 10, a multiple of ten, so the empty reward list's ten money is paid onto a
        // balance of 0.
        Assert.Equal(10, player.GetPlayerControllerUnlocker().GetWobblyStat(WobblyPlayerStat.SnowmanDestroyed));
        Assert.Equal(10, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- achievements

    [Fact]
    public void WithoutSteamStatsAchievementChangesWaitInTheQueueInTheirOrder()
    {
        PlayerController player = HostPlayer(0);
        AchievementManager manager = AchievementManager.Instance;
        System.Collections.IList tokens = Get<System.Collections.IList>(manager, "tokens");
        // Tokens queued during setup are cleared, so only this test's changes are counted.
        tokens.Clear();

        manager.UnlockAchievement(WobblyAchievement.HAVE_1000_IN_THE_BANK, player);
        // The unlock of NONE is not queued: three calls leave two tokens.
        manager.UnlockAchievement(WobblyAchievement.NONE, player);
        manager.LockAchievement(WobblyAchievement.HAVE_5000_IN_THE_BANK, player);
        Engine.Step(10);

        // The manager is the Steam one, yet with no Steam stats the changes stay queued in call
        // order, each carrying the player.
        Assert.IsType<SteamAchievementManager>(manager);
        Assert.Equal(new[] { (WobblyAchievement.HAVE_1000_IN_THE_BANK, true), (WobblyAchievement.HAVE_5000_IN_THE_BANK, false) },
            tokens.Cast<WobblyAchievementToken>().Select(x => (x.achievement, x.bUnlock)));
        Assert.All(tokens.Cast<WobblyAchievementToken>(), x => Assert.Same(player, x.playerController));
    }

    // ---------------------------------------------------------------- developer tools

    [Fact]
    public void DeveloperMenuButtonShowsItsLabelRunsItsActionForThePlayerAndLightsUpWhileSelected()
    {
        // An event system of the test's own, so selection can be set on it.
        EventSystem events = new GameObject("EventSystem").AddComponent<EventSystem>();
        GameObject go = new GameObject("DeveloperButton");
        // Kept inactive until the label and the selected colour are assigned, so the menu button
        // starts with both in place.
        go.SetActive(false);
        Button button = go.AddComponent<Button>();
        Text label = Ui.Child<Text>(go.transform, "Text");
        // Grey is the label's normal colour, which comes back when selection leaves.
        label.color = Color.grey;
        Set(go.AddComponent<UIDeveloperMenuButton>(), "selectedTextColor", Color.yellow);
        Set(go.GetComponent<UIDeveloperMenuButton>(), "text", label);
        go.SetActive(true);
        PlayerController player = Add<PlayerController>("PlayerController");
        PlayerController ranFor = null;

        // Assign puts the action's name on the label and wires the click to run the action for
        // this player.
        new DeveloperMenuButtonAction("Teleport", x => ranFor = x).Assign(button, player);
        Assert.Equal("Teleport", label.text);
        ExecuteEvents.Execute(go, new PointerEventData(events), ExecuteEvents.pointerClickHandler);
        Assert.Same(player, ranFor);

        events.SetSelectedGameObject(go);
        Assert.Equal(Color.yellow, label.color);
        events.SetSelectedGameObject(null);
        Assert.Equal(Color.grey, label.color);
    }

    [Fact]
    public void FreeCameraScreenshotButtonSavesAScreenshotOnlyWhileTheCursorIsHidden()
    {
        PlayerController player = HostPlayer(0);
        FreeCamera freeCamera = Add<FreeCamera>("FreeCamera");
        // One frame lets the free camera start before it is assigned.
        Engine.Step(1);
        freeCamera.AssignPlayerController(player);
        PlayerControllerInputManager input = player.GetPlayerControllerInputManager();
        // The folder's existence shows whether a screenshot was saved.
        string folder = Path.Combine(Application.persistentDataPath, "Screenshots");

        // The test object owns the show and hide requests.
        input.ShowCursor(this);
        Tap(input.GetRewiredPlayer(), "FreeCameraScreenshot");
        Assert.False(Directory.Exists(folder));

        input.HideCursor(this);
        Tap(input.GetRewiredPlayer(), "FreeCameraScreenshot");
        Assert.True(Directory.Exists(folder));
        Assert.Empty(exceptions);
    }

    static void Tap(Rewired.Player player, string action)
    {
        // Held for one frame and released for the next, so the action registers as one press.
        player.SetButton(action, true);
        Engine.Step(1);
        player.SetButton(action, false);
        Engine.Step(1);
    }

    [Fact]
    public void F5TogglesTheDebugOverlayWhichCountsTheFramesPerSecond()
    {
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        GameInstanceDebug overlay = new GameObject("GameInstance").AddComponent<GameInstance>().GetComponent<GameInstanceDebug>();
        // The overlay component starts disabled.
        Assert.False(overlay.enabled);

        // F5 is held for one frame and released before the next.
        Engine.SetKey(KeyCode.F5, true);
        Engine.Step(1);
        Engine.SetKey(KeyCode.F5, false);
        Assert.True(overlay.enabled);
        Engine.Step(60);
        // 60 frames at the engine's 60 a second give an fps reading of exactly 60.
        Assert.Equal(60, Get<int>(overlay, "fps"));

        // A fresh press turns the overlay off again.
        Engine.SetKey(KeyCode.F5, true);
        Engine.Step(1);
        Assert.False(overlay.enabled);
    }
}
