/*
 * Drives the game through its menus in one process and checks local joining, split screen,
 * dropping out, hosting, the lobby list and the version check, asserting on singletons, camera
 * rects and private fields read by reflection. The constructor boots to the main menu and feeds
 * default save and options data straight into SaveGameManager's private load handlers, so every
 * test starts past the first-load prompt. Helpers such as Play, PressJoin, Join and SearchGames
 * press buttons by label and step the engine a set number of frames, so each assertion reads state
 * after those frames. Fake lobbies are built by reflection and pushed through the manager's
 * onLobbiesUpdated delegate, and every test ends by checking the base class's exceptions list is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Local multiplayer (a second player on the same machine joining, the split screen, dropping out) and the online
/// session as far as one process goes: hosting, the lobby search and a join that finds no host, the authenticator,
/// disconnect cleanup and the player limits. The start (Program.Boot) builds the scenes and prefabs.
/// </summary>
public class MultiplayerTests : GameTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this boot and first load run again before
    /// every test method.
    /// </summary>
    public MultiplayerTests()
    {
        BootToMainMenu();
        // Behind the Steam check: the save info and options a signed-in user's first load leaves.
        SaveInfoData info = new SaveInfoData();
        info.Default();
        info.PostLoad();
        Load("OnLoadSaveInfoData", info);
        SaveOptionsData options = new SaveOptionsData();
        options.Default();
        Load("OnLoadOptionData", options);
        // One frame is stepped so the prompt raised after the loads is on screen before its Ok
        // button is pressed.
        Engine.Step(1);
        PressButton("Ok");
    }

    /// <summary>
    /// Finds a non-public instance method of SaveGameManager by the name in loaded and invokes it
    /// with data as its single argument; GetMethod returns null for a wrong name, so a renamed
    /// handler fails here with a NullReferenceException.
    /// </summary>
    static void Load(string loaded, object data) =>
        typeof(SaveGameManager).GetMethod(loaded, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(SaveGameManager.Instance, new[] { data });

    /// <summary>Plays a new world from the pick page ("Solo") or the online page ("Host"), skipping the tutorial.</summary>
    static GameInstance Play(params string[] path)
    {
        // The presses follow the menu: Play, the path labels, New Game, the first character slot,
        // then No to the tutorial question.
        PressButton("Play");
        foreach (string label in path)
            PressButton(label);
        PressButton("New Game");
        PressButton("Player 1");
        PressButton("No");
        // 120 frames are allowed for the world scene to become active; the next assert fails if
        // WobblyIsland is not active by then.
        Engine.Step(120);
        Assert.Equal("WobblyIsland", SceneManager.GetActiveScene().name);
        return UnitySingleton<GameInstance>.Instance;
    }

    /// <summary>A second pad: Rewired player <paramref name="id"/> gets a controller (the shared keyboard: no
    /// joystick exists here) and presses the join button; the character picker opens for it.</summary>
    static Player PressJoin(int id)
    {
        Player player = ReInput.players.GetPlayer(id);
        // Keyboard 0 is added with removeFromOtherPlayers false, so this player shares it with
        // player 0 instead of taking it away.
        player.controllers.AddController(ControllerType.Keyboard, 0, false);
        // The join button is held for two frames and then released for one, giving both a press
        // and a release.
        player.SetButton("LocalPlayerJoin", true);
        Engine.Step(2);
        player.SetButton("LocalPlayerJoin", false);
        Engine.Step(1);
        return player;
    }

    /// <summary>
    /// GameObject.Find skips inactive objects, so a button that exists but is hidden also gives
    /// false.
    /// </summary>
    static bool Showing(string button) => GameObject.Find(button + " Button") is GameObject go && go.activeInHierarchy;

    /// <summary>
    /// Passing true includes inactive prompts, so a hidden prompt is still found; the prompt at
    /// index id in hierarchy order is taken as player id's.
    /// </summary>
    static UIConstantLocalPlayerJoin JoinPrompt(int id) => UIConstantCanvas.Instance.GetComponentsInChildren<UIConstantLocalPlayerJoin>(true)[id];

    /// <summary>Rewired player <paramref name="id"/> picks character slot <paramref name="id"/> + 1 after pressing join.</summary>
    static PlayerController Join(GameInstance game, int id)
    {
        PressJoin(id);
        // The slot label is one more than the Rewired id, so id 1 presses "Player 2" and id 3
        // presses "Player 4"; 60 frames let the character spawn before the controller is looked
        // up.
        PressButton("Player " + (id + 1));
        Engine.Step(60);
        return game.GetPlayerController(ReInput.players.GetPlayer(id));
    }

    /// <summary>
    /// Normalized viewport rect, for example (0, 0, 1, 1) for a camera covering the whole screen.
    /// </summary>
    static Rect ViewRect(PlayerController player) => player.GetGameplayCamera().GetCamera().rect;

    /// <summary>The generic prompt's title and description, or null while it is hidden.</summary>
    static string Prompt()
    {
        UIPromptsCanvas prompts = UnitySingleton<UIPromptsCanvas>.Instance;
        if (!prompts.IsShowingGeneric())
            return null;
        Text[] texts = prompts.GetComponentInChildren<UIGenericPrompt>().GetComponentsInChildren<Text>();
        // First throws if no Text is named Title or Description, so a changed prompt layout fails
        // here; a result looks like "Cannot connect: Server is full".
        return texts.First(t => t.name == "Title").text + ": " + texts.First(t => t.name == "Description").text;
    }

    /// <summary>Opens the lobby search from the online page, through the world and character pick.</summary>
    static LobbySelectCanvas SearchGames()
    {
        // Same picks as Play but with the Search page in the path and no frame stepping before the
        // canvas is returned.
        PressButton("Play");
        PressButton("Online");
        PressButton("Search");
        PressButton("New Game");
        PressButton("Player 1");
        PressButton("No");
        return UnitySingleton<LobbySelectCanvas>.Instance;
    }

    /// <summary>Lobbies that the platform's lobby search answers with (another machine's games: the data each host
    /// published); the manager hands them to its listeners as it does the search's answer.</summary>
    static void LobbiesFound(params (string name, string version, string players, string max)[] lobbies)
    {
        HawkNetworkManager manager = HawkNetworkManager.DefaultInstance;
        // HawkLobby's non-public constructor is called by reflection with the manager and a string
        // map whose keys name, version, playercount and playermaxcount carry each tuple's values.
        List<HawkLobby> list = lobbies.Select(x => (HawkLobby)Activator.CreateInstance(typeof(HawkLobby), BindingFlags.NonPublic | BindingFlags.Instance, null,
            new object[] { manager, new Dictionary<string, string> { ["name"] = x.name, ["version"] = x.version, ["playercount"] = x.players, ["playermaxcount"] = x.max } }, null)).ToList();
        // The delegate is invoked directly, as a search answer would, and one frame lets the list
        // rebuild.
        manager.onLobbiesUpdated(list);
        Engine.Step(1);
    }

    /// <summary>The lobby version a host of this build publishes.</summary>
    static readonly string ThisBuild = GameInstance.VERSION.GetHashCode().ToString();

    [Fact]
    public void ASecondPlayerPressingJoinPicksACharacterAndPlaysOnTheLowerHalfOfTheScreen()
    {
        GameInstance game = Play("Solo");
        // The second join prompt is hidden until player 1 presses join, then shown together with
        // the character picker.
        Assert.False(JoinPrompt(1).IsShowing());

        Player pad = PressJoin(1);
        Assert.True(JoinPrompt(1).IsShowing());
        Assert.True(UnitySingleton<UISaveSystemCanvas>.Instance.IsShowingPlayerSelect());
        PressButton("Player 2");
        Engine.Step(60);

        Assert.Equal(2, game.GetLocalPlayerControllers().Count);
        PlayerController second = game.GetPlayerControllerByLocalID(1);
        Assert.True(second.IsSplitscreenPlayer());
        Assert.Same(pad, game.GetRewiredPlayer(second));
        Assert.False(JoinPrompt(1).IsShowing());
        List<GameplayCamera> cameras = UnitySingleton<GameplayCameraManager>.Instance.GetCameras();
        Assert.Equal(2, cameras.Count);
        Assert.Same(second.GetGameplayCamera(), cameras[1]);
        // Horizontal split: local id 0 gets the top half (y from 0.5) and the second player the
        // bottom, both full width and half height.
        Assert.Equal(new Rect(0f, 0.5f, 1f, 0.5f), cameras[0].GetCamera().rect);
        Assert.Equal(new Rect(0f, 0f, 1f, 0.5f), cameras[1].GetCamera().rect);
        Assert.Equal(1, second.GetPlayerSaveSelectedSlot());
        // Each player's UI holds the camera in a private gameplayCamera field, read by reflection
        // to check the UI follows its own camera.
        Assert.Same(cameras[1], Get<GameplayCamera>(second.GetPlayerBasedUI(), "gameplayCamera"));
        Assert.Same(cameras[0], Get<GameplayCamera>(game.GetPlayerControllerByLocalID(0).GetPlayerBasedUI(), "gameplayCamera"));
        // The second local player's name is the machine player's name with "_1" appended.
        Assert.Equal(HawkNetworkManager.DefaultInstance.GetMyPlayerName() + "_1", second.GetPlayerName());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DroppingOutRemovesTheSplitscreenPlayerGivesBackTheWholeScreenAndOffersTheJoinAgain()
    {
        GameInstance game = Play("Solo");
        PlayerController first = game.GetFirstLocalPlayerController();
        PlayerController second = Join(game, 1);

        // Dropout is requested through LocalPlayerManager directly rather than a menu button; two
        // frames let it complete.
        UnitySingleton<LocalPlayerManager>.Instance.ClientRequestLocalPlayerDropout(second);
        Engine.Step(2);

        // A destroyed Unity object converts to false, so this checks the controller was destroyed.
        Assert.False(second);
        Assert.Same(first, Assert.Single(game.GetPlayerControllers()));
        Assert.Same(first, Assert.Single(game.GetLocalPlayerControllers()));
        Assert.Single(UnitySingleton<GameplayCameraManager>.Instance.GetCameras());
        // With one camera left the first player's viewport is the whole screen again.
        Assert.Equal(new Rect(0f, 0f, 1f, 1f), ViewRect(first));
        Assert.True(JoinPrompt(1).IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheHostKicksTheSplitscreenPlayerFromItsSlotInTheMultiplayerMenu()
    {
        GameInstance game = Play("Online", "Host");
        PlayerController second = Join(game, 1);
        UIMultiplayerMenuCanvas menu = UnitySingleton<UIMultiplayerMenuCanvas>.Instance;
        menu.Show(null);
        Engine.Step(1);
        // While slot 2 is taken its invite button is hidden; after the kick it is shown again.
        Assert.False(Showing("Invite To Slot 2"));

        // The host's own slot 1 opens no player menu, while slot 2 does and its Kick removes the
        // second player.
        PressButton("Player In Slot 1");
        Assert.False(menu.GetComponentInChildren<UIMultiplayerMenuPlayerMenu>(true).IsShowing());
        PressButton("Player In Slot 2");
        Assert.True(menu.GetComponentInChildren<UIMultiplayerMenuPlayerMenu>(true).IsShowing());
        PressButton("Kick");

        Assert.False(second);
        Assert.Single(game.GetPlayerControllers());
        Assert.False(menu.GetComponentInChildren<UIMultiplayerMenuPlayerMenu>(true).IsShowing());
        Assert.True(Showing("Invite To Slot 2"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HostingFromTheOnlinePageOpensAFriendsOnlyServerForFourThatTheMultiplayerMenuOpensToAll()
    {
        // The friends-only option is set before hosting, so the server is expected to open with
        // FRIENDS visibility.
        SaveGameManager.Instance.GetOptionsData().bOnlyFriends = true;
        GameInstance game = Play("Online", "Host");

        HawkNetworkManager net = HawkNetworkManager.DefaultInstance;
        Assert.True(net.IsServer());
        Assert.False(net.IsOffline());
        Assert.Equal(4, net.GetServerInformation().maxPlayers);
        Assert.Equal(ThisBuild, net.GetServerInformation().serverVersion);
        // serverData, bJoinable and publicType are private fields of the manager read by
        // reflection; serverData holds the strings published for the lobby, here max "4" and count
        // "1".
        Dictionary<string, string> data = Get<Dictionary<string, string>>(net, "serverData");
        Assert.Equal("4", data["playermaxcount"]);
        Assert.Equal("1", data["playercount"]);
        Assert.True(Get<bool>(net, "bJoinable"));
        Assert.Equal(HawkPublicType.FRIENDS, Get<HawkPublicType>(net, "publicType"));

        UnitySingleton<UIMultiplayerMenuCanvas>.Instance.Show(null);
        // Pressing Friends Only switches visibility to PUBLIC and writes false back into the saved
        // option.
        PressButton("Friends Only");
        Assert.Equal(HawkPublicType.PUBLIC, Get<HawkPublicType>(net, "publicType"));
        Assert.False(SaveGameManager.Instance.GetOptionsData().bOnlyFriends);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LeavingTheHostedGameCleansUpEveryPlayerBackInTheMainMenuAndAllowsHostingAgain()
    {
        GameInstance game = Play("Online", "Host");
        Join(game, 1);
        // Kept so it can be checked as destroyed once the game is left.
        PlayerCharacter character = game.GetFirstLocalPlayerController().GetPlayerCharacter();
        Assert.Equal(2, game.GetPlayerCharacters().Count);

        // After the disconnect, 120 frames are allowed for the return to MainMenu.
        WobblyNetworkManager.Instance.Disconnect();
        Engine.Step(120);

        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.Empty(game.GetPlayerControllers());
        Assert.Empty(game.GetLocalPlayerControllers());
        Assert.Empty(game.GetPlayerCharacters());
        Assert.False(character);
        Assert.Equal(WobblyNetworkManager.ServerType.None, WobblyNetworkManager.Instance.GetServerType());

        // Hosting again on the same GameInstance checks the cleanup left it reusable: one
        // controller, exactly one LocalPlayerManager, and room for a second player.
        Play("Online", "Host");
        Assert.True(HawkNetworkManager.DefaultInstance.IsServer());
        Assert.Single(game.GetPlayerControllers());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<LocalPlayerManager>());
        // A live Unity object converts to true, so this checks Join returned an existing
        // controller.
        Assert.True(Join(game, 1));
        Assert.Equal(2, game.GetPlayerControllers().Count);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SearchingListsNothingWhenNoHostAnswersAndBackReturnsToThePlayPage()
    {
        // No lobbies are fed in, so the list is expected to hold no buttons and the Loading object
        // to be inactive.
        LobbySelectCanvas lobbies = SearchGames();

        Assert.True(lobbies.IsShowing());
        Assert.False(UnitySingleton<UIPlayCanvas>.Instance.IsShowing());
        Assert.Empty(lobbies.GetComponentsInChildren<LobbySelectLobbyButton>());
        Assert.False(lobbies.transform.Find("Loading").gameObject.activeSelf);

        // Back closes the lobby search and shows the play page again.
        PressButton("Back");
        Assert.False(lobbies.IsShowing());
        Assert.True(UnitySingleton<UIPlayCanvas>.Instance.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void JoiningAListedGameWhoseHostCannotBeReachedShowsWhyAndLeavesTheMenuReadyToPlay()
    {
        SearchGames();
        // One lobby of this build with room (2 of 4) and no host behind it; pressing it starts a
        // connect that is given 60 frames to fail.
        LobbiesFound(("Far Away", ThisBuild, "2", "4"));

        PressButton("Far Away");
        Engine.Step(60);

        Assert.Equal("Failed to connect: Could not reach the host", Prompt());
        Assert.False(HawkNetworkManager.DefaultInstance.IsConnected());
        Assert.Equal(WobblyNetworkManager.ServerType.None, WobblyNetworkManager.Instance.GetServerType());
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        PressButton("Ok");
        Assert.Null(Prompt());

        // Playing solo afterwards must give an offline manager, showing the failed join left no
        // session behind.
        Play("Solo");
        Assert.True(HawkNetworkManager.DefaultInstance.IsOffline());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheLobbyListHidesOtherBuildsAndEmptyGamesPutsFewerPlayersFirstAndFullGamesLastAndRefusesThem()
    {
        LobbySelectCanvas lobbies = SearchGames();
        // Old Build has a version other than ThisBuild and Empty has 0 players, so both are
        // expected hidden; Quiet (1 of 4) comes before Busy (3 of 4), and Full (2 of 2) is last
        // with "Full" shown in place of its count.
        LobbiesFound(("Busy", ThisBuild, "3", "4"), ("Full", ThisBuild, "2", "2"), ("Quiet", ThisBuild, "1", "4"),
            ("Old Build", "1234", "1", "4"), ("Empty", ThisBuild, "0", "4"));

        LobbySelectLobbyButton[] buttons = lobbies.GetComponentsInChildren<LobbySelectLobbyButton>();
        // Each button's first Text holds the lobby name and its second the player count.
        Assert.Equal(new[] { "Quiet: 1 / 4", "Busy: 3 / 4", "Full: Full" },
            buttons.Select(b => b.GetComponentsInChildren<Text>()[0].text + ": " + b.GetComponentsInChildren<Text>()[1].text));
        // Navigation is linked both ways: down from the first button selects the second, and up
        // from the second returns to the first.
        Assert.Same(buttons[1].GetButton(), buttons[0].GetButton().navigation.selectOnDown);
        Assert.Same(buttons[0].GetButton(), buttons[1].GetButton().navigation.selectOnUp);

        // Pressing a full game raises a refusal prompt and leaves the server type at None.
        PressButton("Full");
        Assert.Equal("Cannot connect: Server is full", Prompt());
        Assert.Equal(WobblyNetworkManager.ServerType.None, WobblyNetworkManager.Instance.GetServerType());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheVerticalSplitscreenOptionPutsTheTwoPlayersSideBySideOnceApplied()
    {
        GameInstance game = Play("Solo");
        PlayerController second = Join(game, 1);

        // The option is written straight into the options data and then applied; vertical mode
        // gives local id 0 the left half (x 0 to 0.5) and the second player the right half.
        SaveGameManager.Instance.GetOptionsData().splitScreenMode = SplitscreenMode.Vertical;
        SaveGameManager.Instance.ApplyAllSettings();

        Assert.Equal(new Rect(0f, 0f, 0.5f, 1f), ViewRect(game.GetPlayerControllerByLocalID(0)));
        Assert.Equal(new Rect(0.5f, 0f, 0.5f, 1f), ViewRect(second));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PadsJoiningOutOfOrderTakeTheFirstFreePlayerNumberAndAGameOfFourClosesTheLobbyUntilOneDropsOut()
    {
        GameInstance game = Play("Online", "Host");
        HawkNetworkManager net = HawkNetworkManager.DefaultInstance;
        Dictionary<string, string> data = Get<Dictionary<string, string>>(net, "serverData");

        // Rewired player 3 joins first yet gets local id 1, the first free one, while its save
        // slot stays 3 from picking "Player 4".
        PlayerController fourthPad = Join(game, 3);
        Assert.Equal(1, fourthPad.GetLocalPlayerid());
        Assert.Equal(3, fourthPad.GetPlayerSaveSelectedSlot());
        // Players 1 and 2 then take ids 2 and 3, bringing the count to four of four, which turns
        // bJoinable off.
        Assert.Equal(2, Join(game, 1).GetLocalPlayerid());
        Assert.Equal(3, Join(game, 2).GetLocalPlayerid());
        Assert.Equal("4", data["playercount"]);
        Assert.False(Get<bool>(net, "bJoinable"));
        Assert.Equal(4, UnitySingleton<GameplayCameraManager>.Instance.GetCameras().Count);

        // One dropout brings playercount down to "3" and makes the server joinable again.
        UnitySingleton<LocalPlayerManager>.Instance.ClientRequestLocalPlayerDropout(fourthPad);
        Engine.Step(2);
        Assert.Equal("3", data["playercount"]);
        Assert.True(Get<bool>(net, "bJoinable"));

        // Rejoining with Rewired player 3 takes id 1 again, freed by the dropout, and maps back to
        // that same Rewired player.
        PlayerController back = Join(game, 3);
        Assert.Equal(1, back.GetLocalPlayerid());
        Assert.Same(ReInput.players.GetPlayer(3), game.GetRewiredPlayer(back));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheVersionCheckLetsTheHostInAndTurnsAnotherBuildAwayShowingWhy()
    {
        // Hosting lets the host's own connection in through the game's check: its player is spawned.
        GameInstance game = Play("Online", "Host");
        Assert.Single(game.GetPlayerControllers());

        HawkNetworkManager net = HawkNetworkManager.DefaultInstance;
        // The check is called directly, with the manager's own peer as the one answering the
        // challenge.
        ConnectAuthentication check = new ConnectAuthentication();
        // The answer a client of another build gives to the challenge.
        HawkNetWriter otherBuild = new HawkNetWriter();
        // The answer is a version string followed by a bool, written in that order.
        otherBuild.Write("EARLYACCESS-0.8.0.0-0000000");
        otherBuild.Write(false);
        bool accepted = false;
        byte[] reason = null;
        // Accept only records that it ran; reject copies the reason bytes so they can be read back
        // and passed to the client side.
        check.ServerVerifyChallengeResponse(net, net.GetMe(), otherBuild.AsArraySegment().ToArray(), x => accepted = true, (x, why) => reason = why.ToArray());

        Assert.False(accepted);
        // The reason carries this build's VERSION as a string.
        Assert.Equal(GameInstance.VERSION, new HawkNetReader(reason).ReadString());
        // Handing the reason to the client side is expected to show the incompatible-versions
        // prompt.
        check.ClientHandleReject(net, net.GetMe(), reason);
        Assert.Equal("Failed To Join: Incompatible Versions", Prompt());
        Assert.Empty(exceptions);
    }
}
