// The start's part: what the game's scenes hold (the scene files are not here). Each scene is registered with
// Engine.AddScene and built when it loads, before the load's events, as Unity would wake the scene's objects.
// Buttons get the listeners the scene gives them (the game's own handlers).
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

public static class Scenes
{
    /// <summary>Registers every scene below; call after Engine.Reset.</summary>
    public static void Register()
    {
        Engine.AddScene("MainMenu", MainMenu);
    }

    /// <summary>The first scene: the GameInstance (with its mode and debug components beside it), the scene-only
    /// managers, the main menu camera, the main menu canvas and the play canvas.</summary>
    static void MainMenu()
    {
        new GameObject("GameInstance").AddComponent<GameInstance>();
        new GameObject("LocalPlayerManager").AddComponent<LocalPlayerManager>();
        new GameObject("MusicManager").AddComponent<MusicManager>();

        MainMenuCamera camera = new GameObject("MainMenuCamera").AddComponent<MainMenuCamera>();

        // The main menu canvas and its menu page.
        GameObject mainMenuCanvasObject = new GameObject("MainMenu-Canvas", typeof(RectTransform));
        mainMenuCanvasObject.SetActive(false);
        UIMainMenuCanvas mainMenuCanvas = Ui.Canvas<UIMainMenuCanvas>(mainMenuCanvasObject);
        GameObject menuObject = Ui.Child(mainMenuCanvasObject.transform, "MainMenu");
        menuObject.SetActive(false);
        UIMainMenu menu = menuObject.AddComponent<UIMainMenu>();
        GameObject content = Ui.Child(menuObject.transform, "Content");
        Button play = Ui.Button(content.transform, "Play", menu.OnPlayButtonClicked);
        Ui.Button(content.transform, "Options", menu.OnOptionsButtonClicked);
        Button quit = Ui.Button(content.transform, "Quit", menu.OnQuitButtonClicked);
        menu.Set("content", content).Set("destroyOnRelease", new GameObject[0]).Set("quitButton", quit.gameObject)
            .Set("firstSelected", play.gameObject);
        mainMenuCanvas.Set("uIMainMenu", menu).Set("mainMenuCamera", camera);
        menuObject.SetActive(true);
        mainMenuCanvasObject.SetActive(true);

        // The play canvas (hidden until Play) and its first page, the pick page.
        GameObject playCanvasObject = new GameObject("Play-Canvas", typeof(RectTransform));
        playCanvasObject.SetActive(false);
        UIPlayCanvas playCanvas = Ui.Canvas<UIPlayCanvas>(playCanvasObject);
        playCanvas.Set("mainMenuCamera", camera);
        GameObject pickObject = Ui.Child(playCanvasObject.transform, "Pick");
        UIPlayPick pick = pickObject.AddComponent<UIPlayPick>();
        Button solo = Ui.Button(pickObject.transform, "Solo", pick.OnSoloButtonClicked);
        Ui.Button(pickObject.transform, "Tutorial", pick.OnTutorialButtonClicked);
        Ui.Button(pickObject.transform, "Back", pick.OnBackButtonClicked);
        pick.Set("firstSelected", solo.gameObject);
    }
}
