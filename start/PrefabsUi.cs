// The start's part: the UI canvases the game loads from Resources ("Prefabs/UI/...-Canvas"), each a canvas with the
// game's canvas component and the child elements its serialized fields point at; buttons the game wires in code get
// no listener here, the others a persistent one (as the inspector gives them).
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.StandIn;

public static partial class Prefabs
{
    static void RegisterUi()
    {
        Engine.AddResource("Prefabs/UI/Constant-Canvas", ConstantCanvas());
        Engine.AddResource("Prefabs/UI/Statistics-Canvas", Canvas<UIStatisticsCanvas>("Statistics-Canvas").gameObject);
        Engine.AddResource("Prefabs/UI/Loading-Canvas", LoadingCanvas());
        Engine.AddResource("Prefabs/UI/Prompts-Canvas", PromptsCanvas());
        Engine.AddResource("Prefabs/UI/SaveSystem-Canvas", SaveSystemCanvas());
        Engine.AddResource("Prefabs/UI/PauseMenu-Canvas", PauseMenuCanvas());
        Engine.AddResource("Prefabs/UI/Options-Canvas", OptionsCanvas());
        Engine.AddResource("Prefabs/UI/Controls-Canvas", ControlsCanvas());
        Engine.AddResource("Prefabs/UI/LobbySelect-Canvas", LobbySelectCanvas());
        Engine.AddResource("Prefabs/UI/MultiplayerMenu-Canvas", MultiplayerMenuCanvas());
        Engine.AddResource("Prefabs/UI/Notification-Canvas", NotificationCanvas());
        // The story's cutscenes (page books loaded from Addressables) are shown under this canvas.
        Engine.AddResource("Prefabs/UI/Mission-Canvas", Canvas<UIMissionCanvas>("Mission-Canvas").gameObject);
        Engine.AddResource("Prefabs/UI/Arcade-Canvas", ArcadeScoreboardCanvas());
        Engine.AddResource("Game/Prefabs/UI/Player-Based-UI.prefab", PlayerBasedUI());
    }

    /// <summary>A new UI prefab root (with a RectTransform).</summary>
    static GameObject UiRoot(string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(workshop.transform, false);
        return go;
    }

    static T Canvas<T>(string name) where T : Component => Ui.Canvas<T>(UiRoot(name));

    static GameObject ConstantCanvas()
    {
        UIConstantCanvas canvas = Canvas<UIConstantCanvas>("Constant-Canvas");
        // One join prompt per Rewired player, indexed by player id.
        UIConstantLocalPlayerJoin[] joins = new UIConstantLocalPlayerJoin[4];
        for (int i = 0; i < joins.Length; i++)
        {
            joins[i] = Ui.Child<UIConstantLocalPlayerJoin>(canvas.transform, "LocalPlayerJoin " + (i + 1));
            joins[i].Set("image", joins[i].gameObject.AddComponent<Image>());
        }
        canvas.Set("localPlayerJoins", joins).Set("savingTransform", Ui.Child(canvas.transform, "Saving").GetComponent<RectTransform>());
        return canvas.gameObject;
    }

    static GameObject LoadingCanvas()
    {
        UILoadingCanvas canvas = Canvas<UILoadingCanvas>("Loading-Canvas");
        canvas.Set("uILoadingGame", Ui.Child<UILoadingGame>(canvas.transform, "LoadingGame"));
        return canvas.gameObject;
    }

    static GameObject PromptsCanvas()
    {
        UIPromptsCanvas canvas = Canvas<UIPromptsCanvas>("Prompts-Canvas");
        Transform root = canvas.transform;

        UIGenericPrompt generic = GenericPrompt<UIGenericPrompt>(root, "GenericPrompt");
        UIGenericPrompt respawn = GenericPrompt<UIRespawnPrompt>(root, "RespawnPrompt");

        UIEarlyAccessPrompt earlyAccess = Ui.Child<UIEarlyAccessPrompt>(root, "EarlyAccessPrompt");
        Button ok = Ui.Button(earlyAccess.transform, "Ok");
        earlyAccess.Set("okButton", ok).Set("firstSelected", ok.gameObject);

        UINetworkJoining joining = Ui.Child<UINetworkJoining>(root, "NetworkJoining");
        joining.Set("selectedGameObject", Ui.Button(joining.transform, "Cancel").gameObject);

        canvas.Set("genericPrompt", generic).Set("respawnPrompt", respawn).Set("earlyAccessPrompt", earlyAccess)
            .Set("networkJoiningUI", joining).Set("loadingSaveDataPrompt", Ui.Child<UILoadingSaveData>(root, "LoadingSaveData"));
        return canvas.gameObject;
    }

    /// <summary>A prompt with a title, a description and a row the game fills with buttons made from a button prefab.</summary>
    static T GenericPrompt<T>(Transform parent, string name) where T : UIGenericPrompt
    {
        T prompt = Ui.Child<T>(parent, name);
        // The button and its label on the root: the game looks them up while the prompt is still hidden.
        GameObject button = UiRoot("PromptButton");
        button.AddComponent<Button>();
        button.AddComponent<Text>();
        Engine.AddResource("Start/UI/" + name + "Button", button);
        prompt.Set("titleText", Ui.Child<Text>(prompt.transform, "Title")).Set("descriptionText", Ui.Child<Text>(prompt.transform, "Description"))
            .Set("promptButton", button).Set("buttonLayout", Ui.Child<HorizontalLayoutGroup>(prompt.transform, "Buttons"));
        return prompt;
    }

    /// <summary>A button whose click calls action on the prefab's own component (a persistent listener, as the
    /// inspector gives it, so each instance calls its own copy).</summary>
    static Button PrefabButton(Transform parent, string label, UnityEngine.Events.UnityAction action)
    {
        Button button = Ui.Button(parent, label);
        UnityEventTools.AddPersistentListener(button.onClick, action);
        return button;
    }

    /// <summary>The pause menu: a button per choice, each calling its handler; the game shows or hides the
    /// respawn, map, multiplayer, exit and drop-out buttons by player.</summary>
    static GameObject PauseMenuCanvas()
    {
        UIPauseMenuCanvas canvas = Canvas<UIPauseMenuCanvas>("PauseMenu-Canvas");
        Transform root = canvas.transform;
        Button resume = PrefabButton(root, "Resume", canvas.OnResumeButtonClicked);
        canvas.Set("respawnButton", PrefabButton(root, "Respawn", canvas.OnRespawnButtonClicked).gameObject)
            .Set("mapButton", PrefabButton(root, "Map", canvas.OnMapButtonClicked).gameObject)
            .Set("multiplayerMenuButton", PrefabButton(root, "Multiplayer", canvas.OnMultiplayerMenuButtonClicked).gameObject);
        PrefabButton(root, "Options", canvas.OnOptionsButtonClicked);
        PrefabButton(root, "Controls", canvas.OnControlsButtonClicked);
        canvas.Set("exitButton", PrefabButton(root, "Exit", canvas.OnExitToMainMenuButtonClicked).gameObject)
            .Set("dropOutButton", PrefabButton(root, "Drop Out", canvas.OnDropoutButtonClicked).gameObject)
            .Set("firstSelected", resume.gameObject);
        return canvas.gameObject;
    }

    /// <summary>The options menu: the game, graphics, audio and settings pages (each its tab, a layout root and the
    /// row prefabs it fills it with, one selection row and one slider row for all), the LB/RB page buttons, and
    /// Apply, Back (discard) and Default.</summary>
    static GameObject OptionsCanvas()
    {
        UIOptionsCanvas canvas = Canvas<UIOptionsCanvas>("Options-Canvas");
        Transform root = canvas.transform;
        UIOptionsMenuSettingSelection selection = SelectionRow();
        UIOptionsMenuSettingSlider slider = SliderRow();
        OptionsPage<UIOptionsGamePage>(root, "Game", selection, slider);
        OptionsPage<UIOptionsGraphicsPage>(root, "Graphics", selection, slider);
        OptionsPage<UIOptionsAudioPage>(root, "Audio", selection, slider);
        OptionsPage<UIOptionsSettingsPage>(root, "Settings", selection, slider);
        canvas.Set("lbButton", Ui.Button(root, "LB")).Set("rbButton", Ui.Button(root, "RB"));
        PrefabButton(root, "Apply", canvas.Apply);
        PrefabButton(root, "Back", canvas.Discard);
        PrefabButton(root, "Default", canvas.Defaults);
        return canvas.gameObject;
    }

    /// <summary>An options page under the canvas: its layout root, the row prefabs and its tab button (the canvas
    /// wires the tab in code).</summary>
    static T OptionsPage<T>(Transform root, string name, UIOptionsMenuSettingSelection selection, UIOptionsMenuSettingSlider slider) where T : UIOptionsPage
    {
        T page = Ui.Child<T>(root, name + "Page");
        return page.Set("selectionPrefab", selection).Set("sliderPrefab", slider)
            .Set("layoutRoot", Ui.Child(page.transform, "Layout").GetComponent<RectTransform>()).Set("tabButton", Ui.Button(root, name));
    }

    /// <summary>An options row with a title, the value, arrows that step through the choices and the indent shown
    /// for a row under another.</summary>
    static UIOptionsMenuSettingSelection SelectionRow()
    {
        GameObject go = UiRoot("SelectionRow");
        UIOptionsMenuSettingSelection row = go.AddComponent<UIOptionsMenuSettingSelection>();
        row.Set("titleText", Ui.Child<TextMeshProUGUI>(go.transform, "Title")).Set("settingText", Ui.Child<TextMeshProUGUI>(go.transform, "Value"))
            .Set("leftArrowButton", Ui.Button(go.transform, "<")).Set("rightArrowButton", Ui.Button(go.transform, ">"))
            .Set("tab", Ui.Child(go.transform, "Tab"));
        Engine.AddResource("Start/UI/SelectionRow", go);
        return row;
    }

    /// <summary>An options row with a title, a slider and the indent shown for a row under another.</summary>
    static UIOptionsMenuSettingSlider SliderRow()
    {
        GameObject go = UiRoot("SliderRow");
        UIOptionsMenuSettingSlider row = go.AddComponent<UIOptionsMenuSettingSlider>();
        row.Set("titleText", Ui.Child<TextMeshProUGUI>(go.transform, "Title")).Set("slider", Ui.Child<Slider>(go.transform, "Slider"))
            .Set("tab", Ui.Child(go.transform, "Tab"));
        Engine.AddResource("Start/UI/SliderRow", go);
        return row;
    }

    /// <summary>The controls sheet: an overlay prefab (an addressable) for the keyboard and one for gamepads, and a
    /// Back button; no pad-specific sheets (no joystick is ever connected here).</summary>
    static GameObject ControlsCanvas()
    {
        UIControlsCanvas canvas = Canvas<UIControlsCanvas>("Controls-Canvas");
        canvas.Set("controls", new ControllerUIEntry[0])
            .Set("keyboardControls", ControlsOverlay("KeyboardControls", "4a6c1e0b2d8f4e7a9b3c5d1e2f3a4b5c"))
            .Set("defaultGamepadControls", ControlsOverlay("GamepadControls", "8e2d4c6b1a3f4d5e8c7b9a0f1e2d3c4b"))
            .Set("nativePlayStation4Controls", new ControllerUIEntryData()).Set("nativePlayStation5Controls", new ControllerUIEntryData());
        PrefabButton(canvas.transform, "Back", canvas.Hide);
        return canvas.gameObject;
    }

    /// <summary>A controls overlay prefab registered under its asset GUID, and the entry that refers to it.</summary>
    static ControllerUIEntryData ControlsOverlay(string name, string guid)
    {
        GameObject overlay = UiRoot(name);
        overlay.AddComponent<Image>();
        Engine.AddResource(guid, overlay);
        return new ControllerUIEntryData().Set("controlsUIPrefab", new UnityEngine.AddressableAssets.AssetReference(guid));
    }

    /// <summary>The notification canvas: one prompt (animated in and out by its animator) with its text.</summary>
    static GameObject NotificationCanvas()
    {
        UINotificationCanvas canvas = Canvas<UINotificationCanvas>("Notification-Canvas");
        UINotificationPrompt prompt = Ui.Child<UINotificationPrompt>(canvas.transform, "NotificationPrompt");
        canvas.Set("notificationPrompt", prompt.Set("text", Ui.Child<Text>(prompt.transform, "Text")));
        return canvas.gameObject;
    }

    static GameObject SaveSystemCanvas()
    {
        UISaveSystemCanvas canvas = Canvas<UISaveSystemCanvas>("SaveSystem-Canvas");
        Transform root = canvas.transform;

        UISaveSlotSelector slots = Ui.Child<UISaveSlotSelector>(root, "SaveSlotSelector");
        slots.Set("buttonPrefab", SaveSlotButton("SaveSlotButton", false)).Set("buttonEmptyPrefab", SaveSlotButton("SaveSlotButtonEmpty", true))
            .Set("content", Ui.Child(slots.transform, "Content").GetComponent<RectTransform>())
            .Set("backButton", Ui.Button(slots.transform, "Back")).Set("titleText", Ui.Child<TextMeshProUGUI>(slots.transform, "Title"))
            .Set("loadingElement", Ui.Child<UIElement>(slots.transform, "Loading"));

        UISavePlayerSelector players = Ui.Child<UISavePlayerSelector>(root, "SavePlayerSelector");
        UISavePlayerSlot[] playerSlots = new UISavePlayerSlot[4];
        for (int i = 0; i < playerSlots.Length; i++)
        {
            // The slot's button on the slot itself: the slot looks it up while the selector is still hidden.
            playerSlots[i] = Ui.Child<UISavePlayerSlot>(players.transform, "Player " + (i + 1));
            playerSlots[i].gameObject.AddComponent<Image>();
            playerSlots[i].gameObject.AddComponent<Button>();
            playerSlots[i].Set("image", Ui.Child<RawImage>(playerSlots[i].transform, "Image"));
        }
        players.Set("characterUIRendererPrefab", CharacterUIRenderer().GetComponent<CharacterUIRenderer>())
            .Set("playerSlots", playerSlots).Set("backButton", Ui.Button(players.transform, "Back"));

        canvas.Set("saveSystemLoad", slots).Set("playerSelector", players);
        return canvas.gameObject;
    }

    /// <summary>The lobby search: a list the game fills with one button per lobby found (a prefab of its own), the
    /// spinner shown while the search runs, and the back and refresh buttons.</summary>
    static GameObject LobbySelectCanvas()
    {
        LobbySelectCanvas canvas = Canvas<LobbySelectCanvas>("LobbySelect-Canvas");
        Transform root = canvas.transform;

        GameObject lobbyButton = UiRoot("LobbyButton");
        lobbyButton.AddComponent<Image>();
        lobbyButton.AddComponent<Button>();
        LobbySelectLobbyButton lobby = lobbyButton.AddComponent<LobbySelectLobbyButton>()
            .Set("lobbyNameText", Ui.Child<Text>(lobbyButton.transform, "Name"))
            .Set("lobbyPlayerCountText", Ui.Child<Text>(lobbyButton.transform, "Players"));
        Engine.AddResource("Start/UI/LobbyButton", lobbyButton);

        Button back = Ui.Button(root, "Back");
        UnityEventTools.AddPersistentListener(back.onClick, canvas.OnBackButtonClicked);
        Button refresh = Ui.Button(root, "Refresh");
        UnityEventTools.AddPersistentListener(refresh.onClick, canvas.RefreshLobbies);
        canvas.Set("lobbiesLayout", Ui.Child<VerticalLayoutGroup>(root, "Lobbies")).Set("lobbyButtonPrefab", lobby)
            .Set("backButton", back).Set("refreshButton", refresh).Set("loadingGameObject", Ui.Child(root, "Loading"))
            .Set("firstSelected", back.gameObject);
        return canvas.gameObject;
    }

    /// <summary>The in-game multiplayer menu: a slot per player (an invite button while empty, else the player's
    /// button and picture), the friends-only checkbox row, the invite and back buttons, and the player menu (name,
    /// picture, kick and back) that a player's slot opens.</summary>
    static GameObject MultiplayerMenuCanvas()
    {
        UIMultiplayerMenuCanvas canvas = Canvas<UIMultiplayerMenuCanvas>("MultiplayerMenu-Canvas");
        Transform root = canvas.transform;

        UIMultiplayerMenuPlayerButton[] slots = new UIMultiplayerMenuPlayerButton[4];
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = Ui.Child<UIMultiplayerMenuPlayerButton>(root, "Slot " + (i + 1));
            slots[i].Set("noPlayerButton", Ui.Button(slots[i].transform, "Invite To Slot " + (i + 1)))
                .Set("playerButton", Ui.Button(slots[i].transform, "Player In Slot " + (i + 1)))
                .Set("playerRenderImage", Ui.Child<RawImage>(slots[i].transform, "Picture"));
        }

        GameObject friendsOnly = Ui.Child(root, "FriendsOnly");
        GameObject box = Ui.Child(friendsOnly.transform, "Friends Only");
        box.AddComponent<Image>();
        UIButtonCheckbox checkbox = box.AddComponent<UIButtonCheckbox>();

        UIMultiplayerMenuPlayerMenu playerMenu = Ui.Child<UIMultiplayerMenuPlayerMenu>(root, "PlayerMenu");
        playerMenu.Set("playerNameText", Ui.Child<TextMeshProUGUI>(playerMenu.transform, "Name"))
            .Set("kickButton", Ui.Button(playerMenu.transform, "Kick")).Set("backButton", Ui.Button(playerMenu.transform, "Back"))
            .Set("playerImage", Ui.Child<RawImage>(playerMenu.transform, "Picture"));

        Button back = Ui.Button(root, "Back");
        canvas.Set("playerButtons", slots).Set("backButton", back).Set("friendsOnlyButton", checkbox)
            .Set("inviteButton", Ui.Button(root, "Invite")).Set("friendsOnlyTransform", friendsOnly.transform)
            .Set("playerMenu", playerMenu).Set("firstSelected", back.gameObject);
        return canvas.gameObject;
    }

    /// <summary>A world slot button (a prefab of its own that the slot selector instantiates per slot); the one
    /// for an empty slot has only a title, which the selector fills.</summary>
    static UISaveSlotButton SaveSlotButton(string name, bool empty)
    {
        GameObject go = UiRoot(name);
        UISaveSlotButton slot = go.AddComponent<UISaveSlotButton>();
        go.AddComponent<Image>();
        slot.Set("button", go.AddComponent<Button>());
        if (empty)
        {
            Ui.Child<TextMeshProUGUI>(go.transform, "Title");
        }
        else
        {
            slot.Set("worldText", Ui.Child<TextMeshProUGUI>(go.transform, "World")).Set("dateText", Ui.Child<TextMeshProUGUI>(go.transform, "Date"))
                .Set("loadImage", Ui.Child<RawImage>(go.transform, "Image")).Set("deleteButton", Ui.Button(go.transform, "Delete"));
        }
        Engine.AddResource("Start/UI/" + name, go);
        return slot;
    }

    /// <summary>The local player's own UI: the player-based canvases under one PlayerBasedUI.</summary>
    static GameObject PlayerBasedUI()
    {
        GameObject go = UiRoot("Player-Based-UI");
        Transform root = go.transform;
        UIPlayerBasedGamemodeCanvas gamemode = ChildCanvas<UIPlayerBasedGamemodeCanvas>(root, "Gamemode-Canvas");
        gamemode.Set("uIFreemode", ChildCanvas<UIPlayerBasedFreemodeCanvas>(gamemode.transform, "Freemode-Canvas"))
            .Set("uiArcadeCanvas", ArcadeCanvas(gamemode.transform));
        UIPlayerBasedGameplayCanvas gameplay = ChildCanvas<UIPlayerBasedGameplayCanvas>(root, "Gameplay-Canvas");
        gameplay.Set("gameCanvas", WithTimeAndWeather(GameCanvas(gameplay.transform))).Set("telephoneCanvas", TelephoneCanvas(gameplay.transform))
            .Set("genericCanvas", GenericCanvas(gameplay.transform)).Set("houseCanvas", HouseCanvas(gameplay.transform))
            .Set("wardrobeCanvas", WardrobeCanvas(gameplay.transform)).Set("worldIconCanvas", WorldIconCanvas(gameplay.transform))
            .Set("shopCanvas", ShopCanvas(gameplay.transform));
        go.AddComponent<PlayerBasedUI>()
            .Set("gameplayCanvas", gameplay)
            .Set("jobCanvas", JobCanvas(root))
            .Set("gamemodeCanvas", gamemode)
            .Set("developerCanvas", ChildCanvas<UIPlayerBasedDeveloperCanvas>(root, "Developer-Canvas"))
            .Set("promptCanvas", PromptCanvas(root))
            .Set("missionCanvas", MissionCanvas(root))
            .Set("arcadeMachineCanvas", ArcadeMachineCanvas(root))
            .Set("effectsCanvas", EffectsCanvas(root))
            .Set("mapCanvas", MapCanvas(root));
        return go;
    }

    /// <summary>The full-screen map: the image the map camera renders into, the gamepad cursor over it, the popup
    /// telling of the icon under the cursor (scaling in and out over half a second) and the glyphs of the close and
    /// waypoint controls.</summary>
    static UIPlayerBasedMapCanvas MapCanvas(Transform parent)
    {
        UIPlayerBasedMapCanvas canvas = ChildCanvas<UIPlayerBasedMapCanvas>(parent, "Map-Canvas");
        RawImage map = Ui.Child<RawImage>(canvas.transform, "Map");
        UIPlayerBasedMapMinimapIconInfo info = Ui.Child<UIPlayerBasedMapMinimapIconInfo>(canvas.transform, "IconInfo");
        Transform popup = Ui.Child(info.transform, "Popup").transform;
        info.Set("renderTransform", popup).Set("openCurve", AnimationCurve.Linear(0f, 0f, 1f, 1f)).Set("closeCurve", AnimationCurve.Linear(0f, 1f, 1f, 0f))
            .Set("iconImage", Ui.Child<Image>(popup, "Icon")).Set("titleText", Ui.Child<TextMeshProUGUI>(popup, "Title"))
            .Set("descriptionText", Ui.Child<TextMeshProUGUI>(popup, "Description"));
        return canvas.Set("mapImage", map).Set("mapTransform", map.GetComponent<RectTransform>()).Set("iconInfo", info)
            .Set("cursorTransform", Ui.Child(canvas.transform, "Cursor").GetComponent<RectTransform>())
            .Set("closeMapControlIcon", Ui.Child<Image>(canvas.transform, "CloseMapIcon")).Set("waypointControlIcon", Ui.Child<Image>(canvas.transform, "WaypointIcon"));
    }

    /// <summary>The telephone box's vehicle picker: previous, next and order buttons over the turning preview, the
    /// note shown when nothing is unlocked, and the hang-up button.</summary>
    static UIPlayerBasedGameplayTelephoneCanvas TelephoneCanvas(Transform parent)
    {
        UIPlayerBasedGameplayTelephoneCanvas canvas = ChildCanvas<UIPlayerBasedGameplayTelephoneCanvas>(parent, "Telephone-Canvas");
        GameObject selection = Ui.Child(canvas.transform, "Selection");
        UnityEventTools.AddPersistentListener(Ui.Button(selection.transform, "Previous").onClick, canvas.PreviousVehicle);
        UnityEventTools.AddPersistentListener(Ui.Button(selection.transform, "Next").onClick, canvas.NextVehicle);
        UnityEventTools.AddPersistentListener(Ui.Button(selection.transform, "Order").onClick, canvas.Apply);
        Button cancel = Ui.Button(canvas.transform, "Cancel");
        UnityEventTools.AddPersistentListener(cancel.onClick, canvas.Cancel);
        return canvas.Set("noVehiclesText", Ui.Child<Text>(canvas.transform, "NoVehicles")).Set("selectionTransform", selection.GetComponent<RectTransform>())
            .Set("cancelButton", cancel);
    }

    /// <summary>The mission canvas: the story's dialog box (the line's text, the continue prompt and the speaker's
    /// picture).</summary>
    static UIPlayerBasedMissionCanvas MissionCanvas(Transform parent)
    {
        UIPlayerBasedMissionCanvas canvas = ChildCanvas<UIPlayerBasedMissionCanvas>(parent, "Mission-Canvas");
        UIPlayerBasedMissionDialog dialog = Ui.Child<UIPlayerBasedMissionDialog>(canvas.transform, "MissionDialog");
        dialog.Set("dialogText", Ui.Child<TextMeshProUGUI>(dialog.transform, "Text")).Set("promptText", Ui.Child<TextMeshProUGUI>(dialog.transform, "Prompt"))
            .Set("wobblySpriteImage", Ui.Child<Image>(dialog.transform, "Speaker"));
        return canvas.Set("missionDialog", dialog);
    }

    /// <summary>The effects canvas with its circle fade (a screen-wide image the fade shows and hides) and the sleep
    /// effect.</summary>
    static UIPlayerBasedEffectsCanvas EffectsCanvas(Transform parent)
    {
        UIPlayerBasedEffectsCanvas canvas = ChildCanvas<UIPlayerBasedEffectsCanvas>(parent, "Effects-Canvas");
        UIPlayerBasedEffectsFade fade = Ui.Child<UIPlayerBasedEffectsFade>(canvas.transform, "FadeCircle");
        fade.Set("image", fade.gameObject.AddComponent<RawImage>());
        return canvas.Set("fadeCircleEffect", fade).Set("sleepEffect", SleepEffect(canvas.transform));
    }

    /// <summary>The job canvas: the job offer sheet (one plain sheet, the one the game falls back on for every job)
    /// with its accept and decline buttons, the quit-job dialog with its yes and no buttons, the job widgets and the
    /// race countdown.</summary>
    static UIPlayerBasedJobCanvas JobCanvas(Transform parent)
    {
        UIPlayerBasedJobCanvas canvas = ChildCanvas<UIPlayerBasedJobCanvas>(parent, "Job-Canvas");
        UIJobInfo info = Ui.Child<UIJobInfo>(canvas.transform, "JobInfo");
        UIJobInfoElement sheet = Ui.Child<UIJobInfoElement>(info.transform, "JobSheet");
        sheet.Set("jobBackground", sheet.gameObject.AddComponent<Image>())
            .Set("acceptJobButton", Ui.Button(sheet.transform, "Accept")).Set("declineJobButton", Ui.Button(sheet.transform, "Decline"));
        UIJobRequestQuit quit = Ui.Child<UIJobRequestQuit>(canvas.transform, "JobRequestQuit");
        quit.Set("yesButton", Ui.Button(quit.transform, "Yes")).Set("noButton", Ui.Button(quit.transform, "No"));
        return canvas.Set("uIJobInfo", info.Set("prototypeJobInfo", sheet)).Set("uIJobRequestQuit", quit)
            .Set("uIJobComponentCanvas", JobComponentCanvas(canvas.transform)).Set("uiRaceJobComponentCanvas", RaceJobComponentCanvas(canvas.transform));
    }

    /// <summary>The in-game canvas of the gameplay canvas: the interact notification (a key glyph and a text) and the
    /// emote wheel (a cursor and six wedge buttons, each playing its emote).</summary>
    static UIPlayerBasedGameplayGameCanvas GameCanvas(Transform parent)
    {
        UIPlayerBasedGameplayGameCanvas canvas = ChildCanvas<UIPlayerBasedGameplayGameCanvas>(parent, "Game-Canvas");
        UIPlayerBasedGameplayInteractNotification notification = Ui.Child<UIPlayerBasedGameplayInteractNotification>(canvas.transform, "InteractNotification");
        notification.Set("buttonIconImage", Ui.Child<Image>(notification.transform, "ButtonIcon"))
            .Set("text", Ui.Child<TextMeshProUGUI>(notification.transform, "Text"))
            .Set("layoutRect", notification.GetComponent<RectTransform>());
        UIGameplayEmoteWheel emoteWheel = Ui.Child<UIGameplayEmoteWheel>(canvas.transform, "EmoteWheel");
        emoteWheel.Set("fakeMouseTransform", Ui.Child(emoteWheel.transform, "FakeMouse").GetComponent<RectTransform>());
        UnityEngine.Events.UnityAction[] emotes = { emoteWheel.OnEmote_01, emoteWheel.OnEmote_02, emoteWheel.OnEmote_03,
            emoteWheel.OnEmote_04, emoteWheel.OnEmote_05, emoteWheel.OnEmote_06 };
        for (int i = 0; i < emotes.Length; i++)
            UnityEventTools.AddPersistentListener(Ui.Button(emoteWheel.transform, "Emote " + (i + 1)).onClick, emotes[i]);
        return canvas.Set("interactNotification", notification).Set("emoteWheel", emoteWheel);
    }

    /// <summary>A canvas under parent: Canvas, CanvasGroup and the game's canvas component.</summary>
    static T ChildCanvas<T>(Transform parent, string name) where T : Component => Ui.Canvas<T>(Ui.Child(parent, name));
}
