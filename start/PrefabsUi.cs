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
        gamemode.Set("uIFreemode", ChildCanvas<UIPlayerBasedFreemodeCanvas>(gamemode.transform, "Freemode-Canvas"));
        UIPlayerBasedGameplayCanvas gameplay = ChildCanvas<UIPlayerBasedGameplayCanvas>(root, "Gameplay-Canvas");
        gameplay.Set("gameCanvas", GameCanvas(gameplay.transform));
        go.AddComponent<PlayerBasedUI>()
            .Set("gameplayCanvas", gameplay)
            .Set("jobCanvas", JobCanvas(root))
            .Set("gamemodeCanvas", gamemode)
            .Set("developerCanvas", ChildCanvas<UIPlayerBasedDeveloperCanvas>(root, "Developer-Canvas"))
            .Set("promptCanvas", ChildCanvas<UIPlayerBasedPromptCanvas>(root, "Prompt-Canvas"))
            .Set("missionCanvas", ChildCanvas<UIPlayerBasedMissionCanvas>(root, "Mission-Canvas"))
            .Set("arcadeMachineCanvas", ChildCanvas<UIPlayerBasedArcadeMachineCanvas>(root, "ArcadeMachine-Canvas"))
            .Set("effectsCanvas", EffectsCanvas(root))
            .Set("mapCanvas", ChildCanvas<UIPlayerBasedMapCanvas>(root, "Map-Canvas"));
        return go;
    }

    /// <summary>The effects canvas with its circle fade (a screen-wide image the fade shows and hides).</summary>
    static UIPlayerBasedEffectsCanvas EffectsCanvas(Transform parent)
    {
        UIPlayerBasedEffectsCanvas canvas = ChildCanvas<UIPlayerBasedEffectsCanvas>(parent, "Effects-Canvas");
        UIPlayerBasedEffectsFade fade = Ui.Child<UIPlayerBasedEffectsFade>(canvas.transform, "FadeCircle");
        fade.Set("image", fade.gameObject.AddComponent<RawImage>());
        return canvas.Set("fadeCircleEffect", fade);
    }

    /// <summary>The job canvas: the job offer sheet (one plain sheet, the one the game falls back on for every job)
    /// with its accept and decline buttons, and the quit-job dialog with its yes and no buttons.</summary>
    static UIPlayerBasedJobCanvas JobCanvas(Transform parent)
    {
        UIPlayerBasedJobCanvas canvas = ChildCanvas<UIPlayerBasedJobCanvas>(parent, "Job-Canvas");
        UIJobInfo info = Ui.Child<UIJobInfo>(canvas.transform, "JobInfo");
        UIJobInfoElement sheet = Ui.Child<UIJobInfoElement>(info.transform, "JobSheet");
        sheet.Set("jobBackground", sheet.gameObject.AddComponent<Image>())
            .Set("acceptJobButton", Ui.Button(sheet.transform, "Accept")).Set("declineJobButton", Ui.Button(sheet.transform, "Decline"));
        UIJobRequestQuit quit = Ui.Child<UIJobRequestQuit>(canvas.transform, "JobRequestQuit");
        quit.Set("yesButton", Ui.Button(quit.transform, "Yes")).Set("noButton", Ui.Button(quit.transform, "No"));
        return canvas.Set("uIJobInfo", info.Set("prototypeJobInfo", sheet)).Set("uIJobRequestQuit", quit);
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
