using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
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

    /// <summary>Clicks the showing button with this label (its text, or its name), as the pointer does, then lets half a
    /// second pass.</summary>
    static void Press(string label)
    {
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.gameObject.activeInHierarchy
            && (b.name == label || b.GetComponentsInChildren<Text>().Any(t => t.text == label)
                || b.GetComponentsInChildren<TextMeshProUGUI>().Any(t => t.text == label)));
        Assert.True(button, "no button " + label);
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Engine.Step(30);
    }

    [Fact]
    public void BootShowsTheMainMenuOnceTheEarlyAccessPromptIsClosed()
    {
        UIMainMenu menu = UnitySingleton<UIMainMenuCanvas>.Instance.GetUIMainMenu();
        Assert.True(UnitySingleton<UIPromptsCanvas>.Instance.IsShowingEarlyAccessPrompt());
        Assert.False(menu.IsShowing());

        Press("Ok");

        Assert.True(menu.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WithoutSteamNoSaveIsLoadedSoPlayWaitsBeforeTheWorldSelection()
    {
        Press("Ok");
        Press("Play");
        Press("Solo");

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
        typeof(SaveGameManager).GetMethod("OnLoadSaveInfoData", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(SaveGameManager.Instance, new object[] { info });
        Engine.Step(1);
    }

    [Fact]
    public void PlayingSoloInANewWorldLoadsTheFreemodeWorldAndSpawnsTheLocalPlayersCharacter()
    {
        SignedInSaveLoaded();
        Press("Ok");
        Press("Play");
        Press("Solo");
        Press("New Game");
        Press("Player 1");
        Press("No");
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
        Press("Ok");
        Press("Play");
        Press("Solo");
        Press("New Game");
        Press("Player 1");
        Press("Yes");
        Engine.Step(120);

        Assert.False(UnitySingleton<UIPromptsCanvas>.Instance.IsShowingGeneric());
        Assert.Equal("WobblyIsland", SceneManager.GetActiveScene().name);
        Assert.False(SaveGameManager.Instance.GetSaveMissionData().IsCompleted(Guid.Parse(Scenes.TutorialMissionId)));
        Assert.Empty(exceptions);
    }
}
