// The program's start: it plays the engine's part of starting the game (Unity loads the first scene,
// MainMenu, whose GameInstance does the rest) and steps the frame loop until Application.Quit or --frames N.
using System;
using UnityEngine;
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

        // Unity opens the first scene, MainMenu, which holds the GameInstance.
        SceneManager.LoadScene("MainMenu");
        Engine.Step(1);
        new GameObject("GameInstance").AddComponent<GameInstance>();

        for (int frame = 0; (frames < 0 || frame < frames) && !Engine.QuitRequested; frame++)
            Engine.Step(1);
        return 0;
    }
}
