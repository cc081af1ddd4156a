/*
 * Drives the game's real start from boot to the main menu in the constructor, then presses menu
 * buttons by their labels and checks the menus, the active scene, the game mode and the save state
 * that follow. xUnit makes a fresh instance for each test, so every test begins at the
 * early-access prompt. The tests that reach a world first hand the save manager a signed-in save,
 * and each test but one ends by checking that no exception was recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The start as the program runs it (start/: Program.Boot with its scenes and prefabs), then the user's presses.
/// </summary>
public class StartTests : GameTest
{
    public StartTests()
    {
        BootToMainMenu();
    }

    [Fact]
    public void BootShowsTheMainMenuOnceTheEarlyAccessPromptIsClosed()
    {
        // The menu exists but stays hidden while the early-access prompt is up, and pressing Ok is
        // what reveals it.
        UIMainMenu menu = UnitySingleton<UIMainMenuCanvas>.Instance.GetUIMainMenu();
        Assert.True(UnitySingleton<UIPromptsCanvas>.Instance.IsShowingEarlyAccessPrompt());
        Assert.False(menu.IsShowing());

        PressButton("Ok");

        Assert.True(menu.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WithoutSteamNoSaveIsLoadedSoPlayWaitsBeforeTheWorldSelection()
    {
        PressButton("Ok");
        PressButton("Play");
        PressButton("Solo");

        // With no save info, Solo stops at the loading screen: the slot selector stays hidden and
        // the scene stays MainMenu.
        Assert.Null(SaveGameManager.Instance.GetSaveInfoData());
        Assert.True(UnityEngine.Object.FindObjectOfType<UILoadingSaveData>().IsShowing());
        Assert.False(UnityEngine.Object.FindObjectOfType<UISaveSlotSelector>(true).IsShowing());
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Empty(exceptions);
    }

    /// <summary>Begins behind the Steam check (the save loads only for a signed-in Steam user): the save info a first
    /// start's load leaves, handed to the save manager as its load hands it on.</summary>
    static void SignedInSaveLoaded()
    {
        SaveInfoData info = new SaveInfoData();
        info.Default();
        info.PostLoad();
        // OnLoadSaveInfoData is private, so reflection hands it the defaulted, post-loaded info;
        // the frame step lets the manager act on it before any button is pressed.
        typeof(SaveGameManager).GetMethod("OnLoadSaveInfoData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(SaveGameManager.Instance, new object[] { info });
        Engine.Step(1);
    }

    [Fact]
    public void PlayingSoloInANewWorldLoadsTheFreemodeWorldAndSpawnsTheLocalPlayersCharacter()
    {
        SignedInSaveLoaded();
        PressButton("Ok");
        PressButton("Play");
        PressButton("Solo");
        PressButton("New Game");
        PressButton("Player 1");
        // No declines the tutorial; the 120 frames give the world scene time to load and the
        // character time to spawn at (0, 1, 0).
        PressButton("No");
        Engine.Step(120);

        Assert.Equal("WobblyIsland", SceneManager.GetActiveScene().name);
        Assert.IsType<FreemodeGamemode>(UnitySingleton<GameInstance>.Instance.GetGamemode());
        PlayerController player = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
        Assert.IsType<FreemodePlayerController>(player);
        Assert.True(player.GetPlayerCharacter());
        Assert.Equal(new Vector3(0f, 1f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ChoosingTheTutorialAfterTheWorldSelectionLoadsTheWorldWithoutAskingAgain()
    {
        SignedInSaveLoaded();
        PressButton("Ok");
        PressButton("Play");
        PressButton("Solo");
        PressButton("New Game");
        PressButton("Player 1");
        // Yes answers the tutorial question; no second prompt follows, and the tutorial mission is
        // left uncompleted in the save.
        PressButton("Yes");
        Engine.Step(120);

        Assert.False(UnitySingleton<UIPromptsCanvas>.Instance.IsShowingGeneric());
        Assert.Equal("WobblyIsland", SceneManager.GetActiveScene().name);
        Assert.False(SaveGameManager.Instance.GetSaveMissionData().IsCompleted(Guid.Parse(Scenes.TutorialMissionId)));
        Assert.Empty(exceptions);
    }
}
