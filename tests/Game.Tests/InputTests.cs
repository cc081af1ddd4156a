/*
 * Tests of the game's input and startup paths. Most tests take a local player's controller from
 * the start's prefab through LocalPlayer, which first builds the MainMenu scene's managers with
 * StartGame. They then set that player's Rewired buttons and axes directly and step the engine
 * once before reading them through the game's input classes. The others check how stacked pauses
 * release, what the platform and save manager do without a Steam client, how mod gamemodes are
 * made, and how pet names are filtered on deserialization.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Crosstales.BWF;
using HawkNetworking;
using ModWobblyLife;
using Rewired;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class InputTests : GameTest
{
    // The MainMenu scene: its Rewired input manager (GameInstance uses the one in the scene), the GameInstance and
    // the local player manager. (Made one by one here, the GameInstance's required components wake before it; the
    // network manager they make touches the platform instance, which must find Rewired ready.)
    private static GameInstance StartGame()
    {
        new GameObject("Rewired Input Manager").AddComponent<InputManager>();
        // The GameInstance is returned so a test can destroy it and then see what changes once it
        // is gone.
        GameInstance gameInstance = new GameObject("GameInstance").AddComponent<GameInstance>();
        new GameObject("LocalPlayerManager").AddComponent<LocalPlayerManager>();
        return gameInstance;
    }

    // A local player's controller, made from the start's prefab (spawned in this process only, as hosting would load
    // the world) and given its local player id as the gamemode does when it spawns one.
    private static PlayerController LocalPlayer()
    {
        GameObject prefab = StartPrefab("Game/Prefabs/Player/Controllers/PlayerController.prefab");
        StartGame();
        PlayerController controller = null;
        // The controller is read right after this call, so the callback must already have run by
        // then; otherwise the next line meets a null.
        HawkNetworkManager.DefaultInstance.InstantiateNonNetworkedPrefab(prefab, x => controller = (PlayerController)x);
        // Local id 0 ties the controller to Rewired player 0, which the first test checks with
        // Assert.Same.
        controller.SetLocalPlayerid(0);
        return controller;
    }

    [Fact]
    public void ArcadeInputReadsTheButtonsAndAxesOfTheLocalPlayersRewiredPlayer()
    {
        PlayerController controller = LocalPlayer();
        Player player = controller.GetPlayerControllerInputManager().GetRewiredPlayer();
        Assert.Same(ReInput.players.GetPlayer(0), player);

        ArcadeMachineInputManager input = new ArcadeMachineInputManager();
        input.Assign(controller);
        player.SetButton("Jump", true);
        player.SetAxis("Vertical", -1f);
        // Stepping one frame lets Rewired take in the values just set before UpdateUnity samples
        // them.
        Engine.Step(1);
        input.UpdateUnity();

        // Jump reads as VK_SPACE and a Vertical of -1 as VK_S, so VK_W, the positive direction,
        // stays up.
        Assert.True(input.IsKeyDown(ArcadeMachineInputManager.VK_SPACE));
        Assert.True(input.IsKeyPressed(ArcadeMachineInputManager.VK_SPACE));
        Assert.True(input.IsKeyDown(ArcadeMachineInputManager.VK_S));
        Assert.False(input.IsKeyDown(ArcadeMachineInputManager.VK_W));
    }

    [Fact]
    public void ArcadeInputKeepsAPressFromAnyUnityFrameUntilTheGameFrameHasReadIt()
    {
        PlayerController controller = LocalPlayer();
        Player player = controller.GetPlayerControllerInputManager().GetRewiredPlayer();
        ArcadeMachineInputManager input = new ArcadeMachineInputManager();
        input.Assign(controller);

        player.SetButton("Jump", true);
        Engine.Step(1);
        input.UpdateUnity();
        // The press and release come in two Unity frames with no game frame between them, yet both
        // checks below still see the key as pressed and down.
        player.SetButton("Jump", false);
        Engine.Step(1);
        input.UpdateUnity();
        Assert.True(input.IsKeyPressed(ArcadeMachineInputManager.VK_SPACE));
        Assert.True(input.IsKeyDown(ArcadeMachineInputManager.VK_SPACE));

        // PostUpdate, with one game frame of a thirtieth of a second, marks the input as read, so
        // the next UpdateUnity sees Jump released and both checks clear.
        input.PostUpdate(1f / 30f);
        input.UpdateUnity();
        Assert.False(input.IsKeyPressed(ArcadeMachineInputManager.VK_SPACE));
        Assert.False(input.IsKeyDown(ArcadeMachineInputManager.VK_SPACE));
    }

    /// <summary>
    /// Both axes are set, so each case shows which one is read: with triggers it is Acceleration
    /// (0.75), otherwise Acceleration_Alt (-0.5).
    /// </summary>
    [Theory]
    [InlineData(true, 0.75f)]
    [InlineData(false, -0.5f)]
    public void RoadVehicleInputTakesAccelerationFromTheTriggersOrTheAlternativeAxis(bool bUseTriggers, float acceleration)
    {
        Player player = LocalPlayer().GetPlayerControllerInputManager().GetRewiredPlayer();
        player.SetButton("Handbrake", true);
        player.SetAxis("SteerAxis", -0.25f);
        player.SetAxis("Acceleration_Alt", -0.5f);
        player.SetAxis("Acceleration", 0.75f);
        Engine.Step(1);

        VehicleRoadInput input = PlayerVehicleRoadInput.FillInput(player, bUseTriggers);

        Assert.Equal(acceleration, input.acceleration);
        Assert.Equal(-0.25f, input.steering);
        Assert.True(input.bHandbrake);
        Assert.False(input.bHorn);
    }

    [Fact]
    public void PausesStackSoGameplayInputReturnsOnlyWhenEveryPauseIsResumed()
    {
        PlayerControllerInputManager input = LocalPlayer().GetPlayerControllerInputManager();
        // Two separate objects serve as pause keys, and each must be resumed on its own.
        object menu = new object(), prompt = new object();

        input.Pause(menu);
        input.Pause(prompt);
        Assert.False(input.IsGameplayInputEnabled());
        Assert.False(input.IsUIInputEnabled());

        // With one key of two resumed, gameplay input stays off.
        input.Resume(menu);
        Assert.False(input.IsGameplayInputEnabled());

        input.Resume(prompt);
        Assert.True(input.IsGameplayInputEnabled());
        Assert.True(input.IsUIInputEnabled());
    }

    [Fact]
    public void SteamAbsentThePlatformKeepsLocalPlayersOnRewiredAndSavesStayLocked()
    {
        // No Steam client is present, so SteamManager logs a failure, yet the platform instance
        // stays the Steam one and no quit is requested.
        StartGame();

        Assert.IsType<SteamPlatformInstance>(PlatformInstance.Instance);
        Assert.Contains(errors, x => x.StartsWith("SteamManager failed"));
        Assert.False(Engine.QuitRequested);
        for (int i = 0; i < 4; i++)
        {
            // Local ids 0 to 3 map to the Rewired players of the same number.
            Assert.Same(ReInput.players.GetPlayer(i), PlatformInstance.Instance.GetRewiredPlayerByLocalID(i));
        }

        Assert.Contains("Steam Client isn't valid", errors);
        Assert.False(SaveGameManager.Instance.HasLoadedActiveSlot());
        // Without a valid client no slot loads, and the user path falls back to the developer
        // folder.
        Assert.Equal("/DEVELOPER/", SaveGameManager.Instance.GetUserPath());
    }

    [Fact]
    public void GameInstanceMakesEachModGamemodeThatWakesAGamemodeOfTheGame()
    {
        GameInstance gameInstance = StartGame();

        ModBaseGamemode mod = new GameObject("ModGamemode").AddComponent<ModBaseGamemode>();
        Assert.NotNull(mod.GetComponent<ModdableGamemode>());
        Assert.NotNull(mod.internal_spawnPlayerCharacter);

        // Once the GameInstance is gone, a waking mod gamemode gets no ModdableGamemode, so that
        // component comes from the GameInstance.
        UnityEngine.Object.DestroyImmediate(gameInstance.gameObject);
        ModBaseGamemode later = new GameObject("ModGamemode").AddComponent<ModBaseGamemode>();
        Assert.Null(later.GetComponent<ModdableGamemode>());
    }

    [Fact]
    public void PetNamesReceivedAreCensoredByTheBadWordFilterThenCutTo15Characters()
    {
        BWFManager.CreateInstance(true, true, false).AddBadWords("en", "darn");

        PetData sent = new PetData { guid = Guid.NewGuid(), petName = "Darn good doggo friend" };
        PetData received = sent.SerializeNonAlloc().Deserialize<PetData>();

        // "Darn good doggo friend" is censored to "**** good doggo friend" (22 characters), then
        // cut to the first 15, which leaves "**** good doggo".
        Assert.Equal("**** good doggo", received.petName);
        Assert.Equal(sent.guid, received.guid);
    }
}
