/*
 * Drives the game's UI components inside the test engine and checks what they do: option rows
 * stepped by gamepad moves, options tabs cycled with LB and RB, a canvas scaler, the online
 * friends checkbox, the generic prompt and the cutout mask's stencil material. Scenes are built in
 * one of two ways. Some tests boot to the main menu and open the options canvas. Others build
 * GameObjects inactive, fill serialized fields by name and only then activate them, so each
 * component wakes with its references in place. Clicks and moves go straight to the handlers, and
 * Engine.Step advances a frame where a result needs an update or an end-of-frame destruction.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

public class UITests : GameTest
{
    // A prefab at a resources path, as the game's singletons load them; it wakes only when instantiated.
    static void Prefab<T>(string path) where T : Component
    {
        GameObject go = new GameObject(path);
        // Deactivated before the component is added, so T's wake-up code does not run on the
        // object being registered.
        go.SetActive(false);
        go.AddComponent<T>();
        Register(path, go);
    }

    // Makes a GameObject built inactive a prefab, so that only its instances wake.
    static void Register(string path, GameObject go)
    {
        Engine.AddResource(path, go);
        go.SetActive(true);
    }

    // The save manager's default options; applying settings shows the loading canvas, loaded from its resources path.
    static SaveOptionsData DefaultOptions()
    {
        Prefab<UILoadingCanvas>("Prefabs/UI/Loading-Canvas");
        SaveGameManager.Instance.DefaultOptions();
        return SaveGameManager.Instance.GetOptionsData();
    }

    // The game instance as the start makes it, with the input manager its scene holds.
    static void StartGame()
    {
        // The input manager is created first, so it already exists when GameInstance wakes on the
        // next line.
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        new GameObject("GameInstance").AddComponent<GameInstance>();
    }

    /// <summary>
    /// Adds a child object named as given, keeping local coordinates (worldPositionStays false),
    /// and returns the new component for wiring.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<T>();
    }

    static void Click(Component control)
    {
        // Sends a left-button click straight to the control's click handler, with no raycast or
        // pointer position, so a control is clicked even when no layout or camera places it on
        // screen.
        ExecuteEvents.Execute(control.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, ExecuteEvents.pointerClickHandler);
    }

    // A page of the start's options canvas (start/PrefabsUi.cs), opened over the start's main menu with the default
    // options and shown by its tab.
    static T OptionsPage<T>(string tab) where T : UIOptionsPage
    {
        BootToMainMenu();
        // The defaults are restored after booting, so every row starts on its default value no
        // matter what an earlier test applied.
        SaveGameManager.Instance.DefaultOptions();
        UIOptionsCanvas options = UIOptionsCanvasInstance.Instance;
        options.Show(null);
        PressButton(tab, options);
        // Returns the first page of type T found under the canvas, which is the one the tab should
        // have shown.
        return options.GetComponentInChildren<T>();
    }

    /// <summary>
    /// Rows are picked by their place under the page's layout root, so these indices follow the
    /// page's row order and must change with it.
    /// </summary>
    static UIOptionsMenuSettingSelection Row(UIOptionsPage page, int index) =>
        page.GetLayoutRoot().GetChild(index).GetComponent<UIOptionsMenuSettingSelection>();

    /// <summary>
    /// The shown value is the TMP text on the row's child named "Value".
    /// </summary>
    static string Label(UIOptionsMenuSettingSelection row) => row.transform.Find("Value").GetComponent<TMP_Text>().text;

    // A gamepad move, as the player event system hands it to the selected IUIMove.
    static void Move(IUIMove target, MoveDirection direction) =>
        target.OnUIMove(new AxisEventData(EventSystem.current) { moveDir = direction });

    /// <summary>
    /// Each call makes a separate 1x1 sprite, so Assert.Same can tell the four checkbox sprites
    /// apart.
    /// </summary>
    static Sprite NewSprite() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

    [Fact]
    public void SelectionRowWrapsBothWaysOnGamepadMovesAndAppliesTheEnumValue()
    {
        UIOptionsGamePage page = OptionsPage<UIOptionsGamePage>("Game");
        // Row 5 of the game page is the physics precision row.
        UIOptionsMenuSettingSelection precision = Row(page, 5);
        Assert.Equal("High", Label(precision));

        Move(precision, MoveDirection.Left);
        Assert.Equal("Low", Label(precision));
        Move(precision, MoveDirection.Right);
        Assert.Equal("High", Label(precision));
        // The last move leaves "Low" picked, which Apply must then write to the saved options.
        Move(precision, MoveDirection.Left);

        page.Apply();
        Assert.Equal(PhysicsPrecisionMode.Low, SaveGameManager.Instance.GetOptionsData().physicsPrecision);
    }

    [Fact]
    public void GraphicsPageShowsTheSmaaRowOnlyWhileSmaaIsPicked()
    {
        UIOptionsGraphicsPage page = OptionsPage<UIOptionsGraphicsPage>("Graphics");
        // Row 4 is anti-aliasing and row 5 is the SMAA row, hidden while CTAA is picked.
        UIOptionsMenuSettingSelection antialiasing = Row(page, 4);
        UIOptionsMenuSettingSelection smaa = Row(page, 5);

        Assert.Equal("CTAA", Label(antialiasing));
        Assert.False(smaa.gameObject.activeSelf);

        Move(antialiasing, MoveDirection.Left);
        // Two steps left from CTAA reach SMAA, and one step right moves off it again, hiding the
        // row.
        Move(antialiasing, MoveDirection.Left);
        Assert.True(smaa.gameObject.activeSelf);
        Move(antialiasing, MoveDirection.Right);
        Assert.False(smaa.gameObject.activeSelf);
    }

    [Fact]
    public void GraphicsPageResolutionRowStartsOnTheScreenAndAppliesThePickedSize()
    {
        Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, 60);
        UIOptionsGraphicsPage page = OptionsPage<UIOptionsGraphicsPage>("Graphics");
        UIOptionsMenuSettingSelection resolution = Row(page, 1);
        Assert.Equal("1920 x 1080", Label(resolution));

        // One step left from 1920 x 1080 picks 1600 x 900, which Apply must set on the screen.
        Move(resolution, MoveDirection.Left);
        try
        {
            page.Apply();
            Assert.Equal(1600, Screen.width);
            Assert.Equal(900, Screen.height);
        }
        finally
        {
            // The screen is reset even when an assertion fails, so the next test starts at 1920 x
            // 1080.
            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, 60);
        }
    }

    // Unity's CanvasScaler: Expand takes the smaller axis ratio (the reference area stays whole on screen), Shrink the
    // larger; a split-screen camera scales against its viewport.
    [Theory]
    [InlineData(CanvasScaler.ScreenMatchMode.Expand, 0.5f, 0.75f)]
    [InlineData(CanvasScaler.ScreenMatchMode.Shrink, 1f, 1.5f)]
    public void CameraCanvasScalerMatchesTheScreenLikeCanvasScaler(CanvasScaler.ScreenMatchMode mode, float viewportWidth, float expected)
    {
        // Worked numbers: with a 0.5 viewport the camera covers 960 x 1080, giving ratios 960/1280
        // = 0.75 and 1080/1024 ≈ 1.055; Expand takes 0.75. With a full viewport the ratios are
        // 1920/1280 = 1.5 and ≈ 1.055; Shrink takes 1.5.
        Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow, 60);
        GameObject go = new GameObject("Canvas");
        Canvas canvas = go.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = new GameObject("Camera").AddComponent<Camera>();
        canvas.worldCamera.rect = new Rect(0f, 0f, viewportWidth, 1f);
        CameraCanvasScaler scaler = go.AddComponent<CameraCanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        Set(scaler, "m_ReferenceResolution", new Vector2(1280f, 1024f));
        Set(scaler, "m_ScreenMatchMode", mode);

        // The scale factor is computed during an update, so one frame must pass before it is read.
        Engine.Step(1);
        Assert.Equal(expected, canvas.scaleFactor, 3);
    }

    [Fact]
    public void PlayOnlineFriendsCheckboxFollowsTheOptionsAndAClickTogglesThemAndItsSprites()
    {
        SaveOptionsData options = DefaultOptions();
        // The test changes this options object and later reads it back, expecting the page to read
        // from and write to the same data.
        options.bOnlyFriends = true;
        GameObject page = new GameObject("Online");
        // The page stays inactive until the checkbox and its sprites are wired, so UIPlayOnline
        // and the checkbox wake with their fields already set.
        page.SetActive(false);
        GameObject box = new GameObject("FriendsOnly");
        box.transform.SetParent(page.transform, false);
        Image image = box.AddComponent<Image>();
        UIButtonCheckbox checkbox = box.AddComponent<UIButtonCheckbox>();
        Sprite on = NewSprite(), onPressed = NewSprite(), off = NewSprite(), offPressed = NewSprite();
        Set(checkbox, "checkedDefault", on);
        Set(checkbox, "checkedPressed", onPressed);
        Set(checkbox, "uncheckedDefault", off);
        Set(checkbox, "uncheckedPressed", offPressed);
        UIPlayOnline online = page.AddComponent<UIPlayOnline>();
        Set(online, "onlyFriendsCheckbox", checkbox);
        page.SetActive(true);

        online.Show();
        Assert.Same(on, image.sprite);
        // The test never adds the Button itself, so the checkbox brings one, and its pressed
        // sprite must follow the checked state too.
        Assert.Same(onPressed, box.GetComponent<Button>().spriteState.pressedSprite);

        Click(box.GetComponent<Button>());
        Assert.False(options.bOnlyFriends);
        Assert.Same(off, image.sprite);
        Assert.Same(offPressed, box.GetComponent<Button>().spriteState.pressedSprite);
    }

    [Fact]
    public void GenericPromptButtonHidesThePromptBeforeItsActionSoTheActionCanPromptAgain()
    {
        StartGame();
        GameObject buttonPrefab = new GameObject("PromptButton");
        buttonPrefab.SetActive(false);
        buttonPrefab.AddComponent<Button>();
        Register("Test/PromptButton", buttonPrefab);
        GameObject promptObject = new GameObject("Prompt");
        UIGenericPrompt prompt = promptObject.AddComponent<UIGenericPrompt>();
        Set(prompt, "promptButton", buttonPrefab);
        HorizontalLayoutGroup layout = Child<HorizontalLayoutGroup>(promptObject, "Buttons");
        Set(prompt, "buttonLayout", layout);
        // Starts hidden, so the first ShowPrompt below opens the prompt from a closed state.
        prompt.ForceHide();

        bool bSecondAnswered = false;
        prompt.ShowPrompt("Default Options", "Sure?",
            new PromptButtonAction("Yes", () => prompt.ShowPrompt("Again", "Really sure?", new PromptButtonAction("OK", () => bSecondAnswered = true))),
            new PromptButtonAction("No"));
        Button yes = layout.transform.GetChild(0).GetComponent<Button>();
        Button no = layout.transform.GetChild(1).GetComponent<Button>();
        Assert.Same(no, yes.navigation.selectOnLeft);
        // With two buttons, navigation wraps: left from Yes goes to No and right from No goes to
        // Yes.
        Assert.Same(yes, no.navigation.selectOnRight);

        Click(yes);
        // A frame passes before the buttons are counted, so any buttons removed during the click
        // are gone and only the second prompt's single OK remains.
        Engine.Step(1);
        Assert.True(prompt.IsShowing());
        Assert.Equal(1, layout.transform.childCount);
        Click(layout.transform.GetChild(0).GetComponent<Button>());
        Assert.False(prompt.IsShowing());
        Assert.True(bSecondAnswered);
    }

    [Fact]
    public void OptionsCanvasLbAndRbButtonsWrapAroundAndSkipInactivePages()
    {
        StartGame();
        GameObject canvasObject = new GameObject("Options-Canvas");
        canvasObject.SetActive(false);
        UIOptionsCanvas canvas = canvasObject.AddComponent<UIOptionsCanvas>();
        Button[] tabs = new Button[3];
        for (int i = 0; i < tabs.Length; i++)
        {
            UIOptionsGamePage page = Child<UIOptionsGamePage>(canvasObject, "Page" + i);
            tabs[i] = Child<Button>(canvasObject, "Tab" + i);
            Set(page, "tabButton", tabs[i]);
        }
        Button lb = Child<Button>(canvasObject, "LB");
        Button rb = Child<Button>(canvasObject, "RB");
        Set(canvas, "lbButton", lb);
        Set(canvas, "rbButton", rb);
        canvasObject.SetActive(true);
        // Page2 is switched off after the canvas has woken, so the tab buttons must skip it at the
        // time of the press.
        canvasObject.transform.Find("Page2").gameObject.SetActive(false);

        canvas.Show();
        // The shown page's tab is the non-interactable one, so interactable marks which page is
        // current.
        Assert.False(tabs[0].interactable);

        // LB from page 0 wraps backward past the inactive Page2 and lands on Page1.
        Click(lb);
        Assert.False(tabs[1].interactable);
        Assert.True(tabs[0].interactable);

        // RB from Page1 skips the inactive Page2 and wraps forward to page 0.
        Click(rb);
        Assert.False(tabs[0].interactable);
        Assert.True(tabs[1].interactable);
    }

    [Fact]
    public void OptionsCanvasRbReachesAPageThatWasInactiveWhenTheCanvasWokeOnceItIsActive()
    {
        StartGame();
        GameObject canvasObject = new GameObject("Options-Canvas");
        canvasObject.SetActive(false);
        UIOptionsCanvas canvas = canvasObject.AddComponent<UIOptionsCanvas>();
        Button[] tabs = new Button[2];
        for (int i = 0; i < tabs.Length; i++)
        {
            UIOptionsGamePage page = Child<UIOptionsGamePage>(canvasObject, "Page" + i);
            tabs[i] = Child<Button>(canvasObject, "Tab" + i);
            Set(page, "tabButton", tabs[i]);
        }
        Button rb = Child<Button>(canvasObject, "RB");
        Set(canvas, "rbButton", rb);
        // Page1 is inactive when the canvas wakes and is activated only afterwards, so the page
        // list must reflect activity when RB is pressed, not at wake time.
        canvasObject.transform.Find("Page1").gameObject.SetActive(false);
        canvasObject.SetActive(true);
        canvasObject.transform.Find("Page1").gameObject.SetActive(true);

        canvas.Show();
        Click(rb);

        Assert.False(tabs[1].interactable);
        Assert.True(tabs[0].interactable);
    }

    [Fact]
    public void CutoutMaskDrawsWithOneNotEqualStencilMaterialMadeAgainOnlyWhenItsBaseMaterialChanges()
    {
        UIRawImageCutoutMask cutout = new GameObject("Cutout").AddComponent<UIRawImageCutoutMask>();

        // The UI system reads the material on each rebuild of the graphic.
        Material first = cutout.materialForRendering;
        Assert.Same(first, cutout.materialForRendering);
        Assert.Equal((int)UnityEngine.Rendering.CompareFunction.NotEqual, first.GetInt("_StencilComp"));

        // A new base material must make the mask build a fresh stencil material rather than reuse
        // the first one.
        cutout.material = new Material(Shader.Find("UI/Default"));
        Material second = cutout.materialForRendering;
        Assert.NotSame(first, second);
        Assert.Equal((int)UnityEngine.Rendering.CompareFunction.NotEqual, second.GetInt("_StencilComp"));
        Engine.Step(1);
        // Unity's bool conversion is false for a destroyed object, so this checks that the
        // replaced stencil material was destroyed after the frame.
        Assert.False(first);

        Object.Destroy(cutout.gameObject);
        Engine.Step(1);
        // Destroying the mask must also destroy the stencil material it currently holds.
        Assert.False(second);
    }
}
