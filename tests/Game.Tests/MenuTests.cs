/*
 * Drives the game's menus end to end through simulated player input and button presses, one fresh
 * boot per test. The helpers form a chain: a default save load is handed to SaveGameManager
 * through its non-public handlers, a fixed series of presses starts a solo world, and a fixed
 * number of engine steps lets that world finish loading. The tests then read back what is showing,
 * whether gameplay input is on, which scene is active, and camera, audio and option values. They
 * share the exceptions and errors lists, and they depend on Engine.Step to move time forward
 * between an action and its check. Several checks rely on Unity's bool conversion, which is false
 * for a destroyed object as well as for null.
 */
using System;
using System.Linq;
using System.Reflection;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The menus as a user goes through them, from the start's boot (start/: Program.Boot with its scenes and prefabs):
/// the main menu, the pause menu and what it opens, the map, the notifications and the loading screen.
/// </summary>
public class MenuTests : GameTest
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this constructor puts each test back at the
    /// main menu before it runs.
    /// </summary>
    public MenuTests()
    {
        BootToMainMenu();
    }

    /// <summary>Presses and releases an action of the first local player's input.</summary>
    static void Tap(string action)
    {
        // Player 0 is the first local player, the one the pause, map and waypoint actions are
        // checked against.
        Player player = ReInput.players.GetPlayer(0);
        player.SetButton(action, true);
        // One frame with the button held lets press-triggered actions see it go down once. The
        // frame after the release lets it come up, so two taps in a row count as two separate
        // presses.
        Engine.Step(1);
        player.SetButton(action, false);
        Engine.Step(1);
    }

    /// <summary>Begins behind the Steam check (the saves load only for a signed-in Steam user): the graphics, the
    /// options and the save info a first start's load leaves, handed to the save manager as its load hands them on.</summary>
    static void SignedInSaveLoaded()
    {
        SaveGraphicsData graphics = new SaveGraphicsData();
        graphics.Default();
        // GetMethod returns null if the handler's name no longer matches, and Invoke then throws,
        // so a renamed handler fails the test instead of quietly skipping the load.
        typeof(SaveGameManager).GetMethod("OnLoadGraphics", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(SaveGameManager.Instance, new object[] { graphics });
        SaveOptionsData options = new SaveOptionsData();
        options.Default();
        SaveInfoData info = new SaveInfoData();
        info.Default();
        // PostLoad runs on the info before it is handed over, as it would after a real load, so
        // the manager receives finished data.
        info.PostLoad();
        typeof(SaveGameManager).GetMethod("OnLoadOptionData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(SaveGameManager.Instance, new object[] { options });
        typeof(SaveGameManager).GetMethod("OnLoadSaveInfoData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(SaveGameManager.Instance, new object[] { info });
        // Gives one frame for anything that reacts to the loaded data before the first button
        // press.
        Engine.Step(1);
    }

    /// <summary>Closes the early access prompt, then plays solo in a new world without the tutorial; stops when the
    /// world has been loaded, before the loading screen lifts.</summary>
    static void StartSoloWorld()
    {
        SignedInSaveLoaded();
        // Each press targets a label that is on screen at that moment, so the order has to follow
        // the screens as they appear, from the prompt through to the tutorial question.
        PressButton("Ok");
        PressButton("Play");
        PressButton("Solo");
        PressButton("New Game");
        PressButton("Player 1");
        PressButton("No");
    }

    /// <summary>
    /// The 120 steps are enough for the loading screen to lift, as the loading test checks. The
    /// controller returned is the one the gameplay input and camera checks use.
    /// </summary>
    static PlayerController PlaySolo()
    {
        StartSoloWorld();
        Engine.Step(120);
        return UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
    }

    /// <summary>
    /// The raw instance may be absent or destroyed, which is why a later check can assert it is
    /// false after leaving the world.
    /// </summary>
    static UIPauseMenuCanvas PauseMenu() => UIPauseMenuCanvasInstance.GetRawInstance();

    static bool GameplayInput(PlayerController player) => player.GetPlayerControllerInputManager().IsGameplayInputEnabled();

    // --- The jobs ---

    [Fact]
    public void MainMenuQuitEndsTheStartsLoop()
    {
        // The boot made the statistics overlay and hid it.
        Assert.False(UIStatisticsCanvas.GetRawInstance().IsShowing());
        // Closes the early access prompt so that Quit is the button pressed next.
        PressButton("Ok");
        try
        {
            PressButton("Quit");
            Assert.True(Engine.QuitRequested);
        }
        finally
        {
            // Placed in a finally block so the flags are reset even when an assertion fails,
            // before the next test boots in the same process.
            ClearQuitting();
        }
    }

    /// <summary>The quit marks the managers and singletons as shutting down (nothing is made after that); a new
    /// process starts without those flags.</summary>
    static void ClearQuitting()
    {
        // Walks every type's base chain because a private static flag can sit on a closed generic
        // base such as UnitySingleton<GameInstance>, and DeclaredOnly would not list it from the
        // derived type.
        foreach (Type type in typeof(GameInstance).Assembly.GetTypes())
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                // Static fields of an open generic type cannot be set, because SetValue throws
                // there. Only closed types reached through the chain are written.
                if (t.ContainsGenericParameters)
                    continue;
                foreach (FieldInfo field in t.GetFields(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    // Any private static bool whose name contains either word is reset. A base
                    // shared by many types is visited repeatedly, which only writes false again.
                    if (field.FieldType == typeof(bool) && (field.Name.Contains("Quit") || field.Name.Contains("ShuttingDown")))
                        field.SetValue(null, false);
                }
            }
        }
    }

    [Fact]
    public void MainMenuOptionsOpenInPlaceOfTheMenuAndBackBringsTheMenuBack()
    {
        SignedInSaveLoaded();
        PressButton("Ok");
        UIMainMenu menu = UnitySingleton<UIMainMenuCanvas>.Instance.GetUIMainMenu();

        PressButton("Options", menu);

        UIOptionsCanvas options = UIOptionsCanvasInstance.GetRawInstance();
        Assert.True(options.IsShowing());
        Assert.False(menu.IsShowing());
        // The true argument includes inactive children, so the rows count even on pages that are
        // not the one showing.
        Assert.NotEmpty(options.GetComponentsInChildren<UIOptionsMenuSettingSelection>(true));

        PressButton("Back", options);

        Assert.False(options.IsShowing());
        Assert.True(menu.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LoadingScreenCoversTheWorldLoadAndLiftsOnceTheWorldHasLoaded()
    {
        Assert.False(UILoadingCanvas.Instance.IsShowingLoading());

        StartSoloWorld();

        // The world scene is already active while the screen still covers it, so the scene switch
        // happens before the screen lifts.
        Assert.Equal("WobblyIsland", SceneManager.GetActiveScene().name);
        Assert.True(UILoadingCanvas.Instance.IsShowingLoading());
        Engine.Step(120);
        Assert.False(UILoadingCanvas.Instance.IsShowingLoading());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PauseButtonOpensThePauseMenuForTheFirstPlayerAndResumeClosesIt()
    {
        PlayerController player = PlaySolo();

        Tap("ActionPauseMenu");

        UIPauseMenuCanvas pause = PauseMenu();
        Assert.True(pause.IsShowing());
        Assert.False(GameplayInput(player));
        // The first local player may leave to the main menu; the world has a map; an offline game has no
        // multiplayer menu.
        string[] shown = pause.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text).ToArray();
        // Without its true argument, GetComponentsInChildren skips inactive buttons, so a hidden
        // button is absent from the list. The comparison follows hierarchy order.
        Assert.Equal(new[] { "Resume", "Respawn", "Map", "Options", "Controls", "Exit" }, shown);

        PressButton("Resume", pause);

        Assert.False(pause.IsShowing());
        Assert.True(GameplayInput(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ExitToMainMenuUnloadsTheWorldAndShowsTheMainMenuAgain()
    {
        PlaySolo();
        Tap("ActionPauseMenu");

        PressButton("Exit", PauseMenu());
        Assert.True(UILoadingCanvas.Instance.IsShowingLoading());
        Engine.Step(120);

        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<GameInstance>()); // the scene's new one gave way to the kept one
        Assert.Null(UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController());
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<PlayerCharacter>());
        Assert.Null(UnityEngine.Object.FindObjectOfType<FreemodeGamemode>());
        Assert.False(PauseMenu());
        // The early access prompt shows once per run: the menu comes back by itself, and only its buttons can be pressed.
        Assert.True(UnitySingleton<UIMainMenuCanvas>.Instance.GetUIMainMenu().IsShowing());
        // Only active, interactable buttons are counted, so buttons of closed or blocked panels do
        // not appear.
        Assert.Equal(new[] { "Play", "Options", "Quit" }, UnityEngine.Object.FindObjectsOfType<Button>()
            .Where(b => b.IsActive() && b.IsInteractable()).Select(b => b.GetComponentInChildren<Text>().text));
        Assert.False(UILoadingCanvas.Instance.IsShowingLoading());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ControlsFromThePauseMenuShowTheKeyboardSheetAndBackReturnsToThePauseMenu()
    {
        PlayerController player = PlaySolo();
        Tap("ActionPauseMenu");
        UIPauseMenuCanvas pause = PauseMenu();

        PressButton("Controls", pause);

        UIControlsCanvas controls = UIControlsCanvasInstance.GetRawInstance();
        Assert.True(controls.IsShowing());
        Assert.False(pause.IsShowing());
        // Transform.Find searches direct children by name. The keyboard sheet is an instantiated
        // prefab, which is where the (Clone) suffix comes from, and the gamepad sheet was never
        // created.
        Assert.True(controls.transform.Find("KeyboardControls(Clone)").gameObject.activeSelf);
        Assert.Null(controls.transform.Find("GamepadControls(Clone)"));
        Assert.False(GameplayInput(player));

        PressButton("Back", controls);

        Assert.False(controls.IsShowing());
        Assert.True(pause.IsShowing());
        // Going back from the controls leaves the pause menu open, so gameplay input stays off
        // until the pause menu itself closes.
        Assert.False(GameplayInput(player));
        Assert.Empty(exceptions);
    }

    /// <summary>The row titled so on the options page showing.</summary>
    static UIOptionsMenuSettingBase OptionRow(UIOptionsCanvas options, string title) => options.GetComponentsInChildren<UIOptionsMenuSettingBase>()
        .Single(x => x.transform.Find("Title").GetComponent<TMP_Text>().text == title);

    /// <summary>
    /// FMOD's getVolume gives both the volume set on the VCA and the final volume after its
    /// parents. Only the set value is read, and the call's result code is ignored.
    /// </summary>
    static float Volume(string vca)
    {
        FMODUnity.RuntimeManager.GetVCA(vca).getVolume(out float volume, out _);
        return volume;
    }

    [Fact]
    public void OptionsPagesApplyTheirChangesWhileBackDiscardsThemAndDefaultRestoresEveryPage()
    {
        PlayerController player = PlaySolo();
        Camera camera = player.GetGameplayCamera().GetCamera();
        SaveOptionsData data = SaveGameManager.Instance.GetOptionsData();
        Tap("ActionPauseMenu");
        PressButton("Options", PauseMenu());
        UIOptionsCanvas options = UIOptionsCanvasInstance.GetRawInstance();
        Assert.Equal(4, options.GetComponentsInChildren<UIOptionsPage>().Length);

        // Rows are found only among active objects, so a page's tab has to be pressed before its
        // rows can be reached.
        PressButton(">", OptionRow(options, "Show Drone Camera"));
        PressButton("Graphics", options);
        // One step left on Shadows takes it from All to HardOnly, as the check after Apply shows.
        PressButton("<", OptionRow(options, "Shadows"));
        PressButton(">", OptionRow(options, "Occlusion Culling"));
        PressButton("Audio", options);
        // Setting Slider.value raises its onValueChanged, which is why the volume can change
        // without a drag.
        OptionRow(options, "Music").GetComponentInChildren<Slider>().value = 0.25f;
        PressButton("Settings", options);
        PressButton(">", OptionRow(options, "Enable P1 Gamepad"));
        PressButton("Apply", options);

        Assert.False(options.IsShowing());
        Assert.Equal(ShadowQuality.HardOnly, QualitySettings.shadows);
        Assert.False(camera.useOcclusionCulling);
        Assert.Equal(0.25f, Volume(SaveOptionsData.VCA_Music));
        Assert.False(data.bUsePlayerOneGamepad);
        Assert.False(data.bShowDroneCam);

        PressButton("Options", PauseMenu());
        PressButton("Audio", options);
        OptionRow(options, "Music").GetComponentInChildren<Slider>().value = 0.75f;
        // Audio changes take effect while the page is open, before Apply or Back is pressed.
        Assert.Equal(0.75f, Volume(SaveOptionsData.VCA_Music));
        PressButton("Back", options);
        // Back restores the last applied value, 0.25, not the default.
        Assert.Equal(0.25f, Volume(SaveOptionsData.VCA_Music));
        Assert.Equal(0.25f, data.MusicVolume);

        PressButton("Options", PauseMenu());
        PressButton("Default", options);
        PressButton("Yes");
        // Fetched again so the checks read the object the manager holds after the reset, not the
        // one taken at the start.
        data = SaveGameManager.Instance.GetOptionsData();
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.True(camera.useOcclusionCulling);
        Assert.Equal(1f, Volume(SaveOptionsData.VCA_Music));
        Assert.True(data.bUsePlayerOneGamepad);
        Assert.True(data.bShowDroneCam);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void MapButtonOpensTheMapOverThePlayerWithGameplayOffAndClosesIt()
    {
        PlayerController player = PlaySolo();
        player.GetPlayerTransform().position = new Vector3(40f, 1f, -25f);
        UIPlayerBasedMapCanvas map = player.GetPlayerBasedUI().GetMapCanvas();
        Camera gameplayCamera = player.GetGameplayCamera().GetComponent<Camera>();

        Tap("Map");

        MapCamera mapCamera = UnityEngine.Object.FindObjectOfType<MapCamera>();
        Assert.True(map.IsShowing());
        // The map camera keeps the player's x and z and sits at height 500, so (40, 1, -25)
        // becomes (40, 500, -25). Vector3's == compares within a small tolerance.
        Assert.True(mapCamera.transform.position == new Vector3(40f, 500f, -25f));
        Assert.Same(mapCamera.GetRenderTexture(), map.GetComponentInChildren<RawImage>().texture);
        Assert.False(gameplayCamera.enabled);
        Assert.False(player.GetMinimapCamera().gameObject.activeSelf);
        Assert.False(GameplayInput(player));

        Tap("Map");

        Assert.False(map.IsShowing());
        // Closing the map destroys its camera, and a destroyed object converts to false.
        Assert.False(mapCamera);
        Assert.True(gameplayCamera.enabled);
        Assert.True(player.GetMinimapCamera().gameObject.activeSelf);
        Assert.True(GameplayInput(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void NotificationsShowOneAtATimeInTheOrderTheServerSentThem()
    {
        PlaySolo();
        NotificationManager notifications = UnitySingleton<NotificationManager>.Instance;

        notifications.ServerQueuePrompt("Ann has joined!");
        notifications.ServerQueuePrompt("Bob has joined!");
        // Two frames let the first queued prompt reach the screen.
        Engine.Step(2);

        UINotificationCanvas canvas = UINotificationCanvasInstance.GetRawInstance();
        Text text = canvas.GetComponentInChildren<Text>();
        Assert.True(canvas.IsPromptShowing());
        Assert.Equal("Ann has joined!", text.text);
        // The next waits while the prompt is up (its hide animation ends by taking it off).
        Engine.Step(200);
        Assert.Equal("Ann has joined!", text.text);
        // Turning off the text's parent ends the prompt as its animation's end would. One step
        // later the second message takes the same text.
        text.transform.parent.gameObject.SetActive(false);
        Engine.Step(1);
        Assert.True(canvas.IsPromptShowing());
        Assert.Equal("Bob has joined!", text.text);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PauseRespawnPutsTheCharacterBackAtTheSpawnPoint()
    {
        PlayerController player = PlaySolo();
        PlayerCharacter character = player.GetPlayerCharacter();
        character.transform.position = new Vector3(300f, 20f, 300f);
        // Ensures the move really left the spawn point, so the final position check cannot pass by
        // itself.
        Assert.False(character.GetCenterFeetPosition() == new Vector3(0f, 1f, 0f));
        Tap("ActionPauseMenu");
        // Drops errors logged before the respawn, so the last check counts only what the respawn
        // logs.
        errors.Clear();

        PressButton("Respawn", PauseMenu());
        Engine.Step(120);

        Assert.False(PauseMenu().IsShowing());
        Assert.True(player.GetPlayerCharacter());
        Assert.True(player.GetPlayerCharacter().GetCenterFeetPosition() == new Vector3(0f, 1f, 0f));
        Assert.Empty(exceptions);
        Assert.Empty(errors);
    }

    // --- The rules they rest on ---

    [Fact]
    public void ThePauseButtonWhileASubMenuIsOpenClosesItAndThePauseMenuTogether()
    {
        PlayerController player = PlaySolo();
        Tap("ActionPauseMenu");
        PressButton("Options", PauseMenu());
        UIOptionsCanvas options = UIOptionsCanvasInstance.GetRawInstance();
        Assert.True(options.IsShowing());
        Assert.False(PauseMenu().IsShowing());

        // A single pause tap closes both the open sub menu and the pause menu beneath it, and
        // gameplay input comes back.
        Tap("ActionPauseMenu");

        Assert.False(options.IsShowing());
        Assert.False(PauseMenu().IsShowing());
        Assert.True(GameplayInput(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CancelClosesThePauseMenuOnlyFromItsOwnPage()
    {
        PlayerController player = PlaySolo();
        Tap("ActionPauseMenu");
        UIPauseMenuCanvas pause = PauseMenu();
        PressButton("Controls", pause);
        UIControlsCanvas controls = UIControlsCanvasInstance.GetRawInstance();

        // Cancel does nothing while the controls page is open; only Back leaves it.
        Tap("UICancel");
        Assert.True(controls.IsShowing());

        PressButton("Back", controls);
        Tap("UICancel");
        Assert.False(pause.IsShowing());
        Assert.True(GameplayInput(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PauseMapButtonOpensTheMapInPlaceOfThePauseMenu()
    {
        PlayerController player = PlaySolo();
        Tap("ActionPauseMenu");

        PressButton("Map", PauseMenu());

        Assert.False(PauseMenu().IsShowing());
        Assert.True(player.GetPlayerBasedUI().GetMapCanvas().IsShowing());
        Assert.False(GameplayInput(player));
        // Map closes a map opened from the pause menu straight back to gameplay.
        Tap("Map");
        Assert.True(GameplayInput(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheWaypointButtonOnTheMapPlacesTheWaypointAndAgainRemovesIt()
    {
        PlayerController player = PlaySolo();
        Tap("Map");

        Tap("UIWaypoint");
        MinimapIcon waypoint = player.GetWaypointIcon();
        Assert.True(waypoint);
        Assert.Equal(MinimapCategory.Waypoint, waypoint.GetMinimapCategory());

        Tap("UIWaypoint");
        Assert.False(player.GetWaypointIcon());
        // The icon object itself is destroyed, not just unlinked from the player.
        Assert.False(waypoint);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheLoadingScreenStaysWhileAnyHolderKeepsItAndADestroyedHolderLetsGo()
    {
        UILoadingCanvas loading = UILoadingCanvas.Instance;
        GameObject world = new GameObject("World"), save = new GameObject("Save");
        bool bWorldLoaded = false;
        // The world's hold carries a condition that reports whether the world has loaded; the
        // save's hold has none.
        loading.ShowLoadingScreen(world, () => bWorldLoaded);
        loading.ShowLoadingScreen(save);
        Engine.Step(120);
        Assert.True(loading.IsShowingLoading());

        // The world has loaded, and its owner takes its hold off during the screen's closing second.
        bWorldLoaded = true;
        Engine.Step(12);
        loading.HideLoadingScreen(world);
        Engine.Step(120);
        // The save holder still keeps the screen, so releasing the world's hold is not enough.
        Assert.True(loading.IsShowingLoading());

        // Destroy takes effect at the end of the frame, after which the screen lets go of the
        // missing holder and lifts within the 120 steps.
        UnityEngine.Object.Destroy(save);
        Engine.Step(120);
        Assert.False(loading.IsShowingLoading());
        Assert.Empty(exceptions);
    }

    /// <summary>The cursor starts over the player (the map centres on them): the popup tells of the nearest icon
    /// with map info within five icon sizes (150 units at scale 1), and of none farther off.</summary>
    [Theory]
    [InlineData(100f, true)]
    [InlineData(200f, false)]
    public void TheMapPopupTellsOfTheIconNearTheCursor(float distance, bool bShown)
    {
        PlayerController player = PlaySolo();
        MinimapIconMapInfoData info = ScriptableObject.CreateInstance<MinimapIconMapInfoData>();
        Set(info, "data", new MinimapIconMapInfo("Pizza Shop", "Pizza jobs"));
        GameObject shop = new GameObject("PizzaShopIcon");
        shop.transform.position = new Vector3(distance, 0f, 0f);
        // The object is kept inactive while the component is added so its private fields are set
        // before Awake and OnEnable run on activation.
        shop.SetActive(false);
        MinimapIcon icon = shop.AddComponent<MinimapIcon>();
        Set(icon, "minimapCategory", MinimapCategory.Shop);
        Set(icon, "infoData", info);
        shop.SetActive(true);

        Tap("Map");
        // Gives the map time to centre and pick the nearest icon. At 100 units the shop is inside
        // the 150 unit range; at 200 it is outside it.
        Engine.Step(60);

        UIPlayerBasedMapMinimapIconInfo popup = player.GetPlayerBasedUI().GetMapCanvas().GetComponentInChildren<UIPlayerBasedMapMinimapIconInfo>();
        Assert.Equal(bShown, popup.IsOpen());
        // With no icon in range, the popup's selection is expected to be null.
        Assert.Equal(bShown ? icon : null, popup.GetSelectedMinimapIcon());
        if (bShown)
            Assert.Equal("Pizza Shop", popup.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
        Assert.Empty(exceptions);
    }
}
