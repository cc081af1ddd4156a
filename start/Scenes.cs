// The start's part: what the game's scenes hold (the scene files are not here). Each scene is registered with
// Engine.AddScene and built when it loads, before the load's events; its objects wake once it is built, in script
// execution order (the GameInstance first). Buttons get the listeners the scene gives them (the game's handlers).
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>The tutorial world mission's id, which the MainMenu scene's GameInstance holds (the mission asset is
    /// not here, so this id is the start's own).</summary>
    public const string TutorialMissionId = "6f1c2a52-0d4e-4c59-9b1e-2f7d3c8a9e01";

    /// <summary>Registers every scene below; call after Engine.Reset.</summary>
    public static void Register()
    {
        Engine.AddScene("MainMenu", MainMenu);
        Engine.AddScene("WobblyIsland", WobblyIsland);
    }

    /// <summary>The first scene: the GameInstance (with its mode and debug components beside it), the scene-only
    /// managers, the main menu camera, the main menu canvas and the play canvas.</summary>
    static void MainMenu()
    {
        new GameObject("GameInstance").AddComponent<GameInstance>().Set("tutorialMissionid", TutorialMissionId);
        new GameObject("LocalPlayerManager").AddComponent<LocalPlayerManager>();
        new GameObject("MusicManager").AddComponent<MusicManager>();

        MainMenuCamera camera = new GameObject("MainMenuCamera").AddComponent<MainMenuCamera>();

        // The main menu canvas and its menu page.
        GameObject mainMenuCanvasObject = new GameObject("MainMenu-Canvas", typeof(RectTransform));
        UIMainMenuCanvas mainMenuCanvas = Ui.Canvas<UIMainMenuCanvas>(mainMenuCanvasObject);
        GameObject menuObject = Ui.Child(mainMenuCanvasObject.transform, "MainMenu");
        UIMainMenu menu = menuObject.AddComponent<UIMainMenu>();
        GameObject content = Ui.Child(menuObject.transform, "Content");
        Button play = Ui.Button(content.transform, "Play", menu.OnPlayButtonClicked);
        Ui.Button(content.transform, "Options", menu.OnOptionsButtonClicked);
        Button quit = Ui.Button(content.transform, "Quit", menu.OnQuitButtonClicked);
        menu.Set("content", content).Set("quitButton", quit.gameObject)
            .Set("firstSelected", play.gameObject);
        mainMenuCanvas.Set("uIMainMenu", menu).Set("mainMenuCamera", camera);

        // The play canvas and its first page, the pick page: active behind the main menu and saved non-interactable,
        // as the menu's Show leaves it (a menu loaded again after a game shows without Show), until Play.
        GameObject playCanvasObject = new GameObject("Play-Canvas", typeof(RectTransform));
        UIPlayCanvas playCanvas = Ui.Canvas<UIPlayCanvas>(playCanvasObject);
        playCanvasObject.GetComponent<CanvasGroup>().interactable = false;
        playCanvas.Set("mainMenuCamera", camera);
        GameObject pickObject = Ui.Child(playCanvasObject.transform, "Pick");
        UIPlayPick pick = pickObject.AddComponent<UIPlayPick>();
        Button solo = Ui.Button(pickObject.transform, "Solo", pick.OnSoloButtonClicked);
        Ui.Button(pickObject.transform, "Tutorial", pick.OnTutorialButtonClicked);
        Ui.Button(pickObject.transform, "Online", pick.OnPlayOnlineClicked);
        Ui.Button(pickObject.transform, "Back", pick.OnBackButtonClicked);
        // The online page (hosting, or searching for another machine's game), hidden until the pick page's Online.
        GameObject onlineObject = Ui.Child(playCanvasObject.transform, "Online", false);
        UIPlayOnline online = onlineObject.AddComponent<UIPlayOnline>();
        Button host = Ui.Button(onlineObject.transform, "Host", online.OnHostButtonClicked);
        Ui.Button(onlineObject.transform, "Search", online.OnSearchGamesClicked);
        Ui.Button(onlineObject.transform, "Back", online.OnBackButtonClicked);
        online.Set("pickPage", pick).Set("firstSelected", host.gameObject);
        pick.Set("firstSelected", solo.gameObject).Set("onlinePage", online);
    }

    /// <summary>The freemode world: its gamemode (spawning freemode player controllers), the players' start spawn
    /// point, the world map (its camera starts high above the island, looking down) and the renderer of the map's
    /// icons (every category shown).</summary>
    static void WobblyIsland()
    {
        new GameObject("MinimapIconRenderer").AddComponent<MinimapIconRenderer>().Set("defaultCategory", (MinimapCategory)~0);
        Transform mapStart = new GameObject("MapCameraStart").transform;
        mapStart.SetPositionAndRotation(new Vector3(0f, 500f, 0f), Quaternion.Euler(90f, 0f, 0f));
        new GameObject("WobblyMap").AddComponent<WobblyMap>().Set("mapCameraPrefab", Prefabs.MapCamera).Set("cameraStartTransform", mapStart);

        GameObject spawn = new GameObject("PlayerStartSpawnPoint");
        spawn.transform.position = new Vector3(0f, 1f, 0f);
        PlayerCharacterSpawnPoint spawnPoint = spawn.AddComponent<PlayerCharacterSpawnPoint>();

        new GameObject("FreemodeGamemode").AddComponent<FreemodeGamemode>().Set("playerStartSpawnPoint", spawnPoint)
            .Set("playerControllerPrefab", Prefabs.FreemodePlayerController);
    }
}
