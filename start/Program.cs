// The program's start: it plays the engine's part of starting the game (Unity loads the first scene,
// MainMenu, whose GameInstance does the rest) and steps the frame loop until Application.Quit or --frames N.
// What the scenes and prefabs hold is built in Scenes.cs and Prefabs.cs.
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        int frames = -1;
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--frames")
                frames = int.Parse(args[i + 1]);
        }

        Boot();
        for (int frame = 0; (frames < 0 || frame < frames) && !Engine.QuitRequested; frame++)
            Engine.Step(1);
        return 0;
    }

    /// <summary>Registers the prefabs and scenes and opens the first scene, MainMenu (it loads in the next frame).</summary>
    public static void Boot()
    {
        Prefabs.Register();
        Scenes.Register();
        SceneManager.LoadScene("MainMenu");
    }
}
