/*
 * Drives the game's story systems frame by frame and checks what the player sees and keeps:
 * mission dialogs and cutscenes, the island's story missions, the Jelly Man's basement, NPC speech
 * bubbles and the telephone box. Most tests call Host first, which sets the shared player field
 * and clears the mission save. They then write any saved progress with Saved, create the mission
 * manager with Missions, and build scene objects whose private fields are set while they are
 * inactive. Input presses, trigger contacts and Engine.Step calls move the story on, and the
 * asserts read the dialog box's line, the cutscene and input state, the camera focus, mission
 * completion and unlocked rewards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The story: mission dialogs and cutscenes, the island's story missions, NPC speech bubbles and the telephone box.
/// </summary>
public class StoryTests : GameTest
{
    /// <summary>
    /// Guid strings for mission prefabs, save entries, looked-up scene objects and mission A's
    /// variables; each names one thing per test, and tests that need a third mission or a wheel
    /// declare their own guid locally.
    /// </summary>
    const string MissionA = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4e01", MissionB = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4e02";
    const string CameraGuid = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f01", CutsceneGuid = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f02";
    const string HatGuid = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f03", Step = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f05";
    const string Target = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f06";

    /// <summary>
    /// Set by Host; DialogBox, ShownLine, Character, Enter and Talk all read it, so Host must run
    /// before any of them.
    /// </summary>
    PlayerController player;

    /// <summary>
    /// The first input player; Press and the interact test set its buttons directly, so the game
    /// reads them as presses on the next stepped frames.
    /// </summary>
    static Player Input => ReInput.players.GetPlayer(0);

    /// <summary>The host with the start's prefabs (its UI with the dialog box) and an empty mission save.</summary>
    void Host()
    {
        // Setup order: prefabs are registered before the host player is made, then the mission
        // data is replaced with a new SaveMissionData so no progress carries over from an earlier
        // test, and any old manager is removed so the next Missions call makes the only one.
        Prefabs.Register();
        player = HostPlayer(0);
        SaveGameManager.Instance.GetActiveSlotData().missionData = new SaveMissionData();
        // DestroyImmediate removes the old manager at once, whereas Destroy would wait for the end
        // of the frame and leave it standing when Missions adds a new one.
        if (WorldMissionManager.InstanceExists)
            UnityEngine.Object.DestroyImmediate(WorldMissionManager.GetRawInstance().gameObject);
        // Thirty frames let the host player and its UI finish starting before the test builds
        // anything that looks them up.
        Engine.Step(30);
    }

    /// <summary>
    /// Creates the manager with the given prefabs in its "missions" list, in the order passed;
    /// called with no prefabs it gives a manager with an empty list, which the dialog tests use
    /// only to track cutscenes.
    /// </summary>
    static WorldMissionManager Missions(params WorldMission[] prefabs)
    {
        WorldMissionManager manager = Add<WorldMissionManager>("WorldMissionManager", ("missions", prefabs.ToList()));
        // One frame so the new manager starts and, going by Active's later lookups, creates its
        // missions before the test asks for them.
        Engine.Step(1);
        return manager;
    }

    /// <summary>
    /// Builds a mission dialog whose entries carry only text, one per string, in order; the tests
    /// then expect the first string on the box first, as "Hello" before "Take this".
    /// </summary>
    static MissionDialogScriptableObject Dialog(params string[] lines)
    {
        MissionDialogScriptableObject dialog = ScriptableObject.CreateInstance<MissionDialogScriptableObject>();
        Set(dialog, "dialogDatas", lines.Select(x => new MissionDialogData { text = x }).ToArray());
        return dialog;
    }

    /// <summary>
    /// Searches inactive children too (the true argument), so the dialog box is found even while it
    /// is hidden.
    /// </summary>
    UIPlayerBasedMissionDialog DialogBox => player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedMissionDialog>(true);

    /// <summary>
    /// Null rather than the last text when the box is hidden, so asserts can tell "no dialog" apart
    /// from a line still on screen; the text is read from the box's private field.
    /// </summary>
    string ShownLine => DialogBox.IsShowing() ? Get<string>(DialogBox, "text") : null;

    /// <summary>The player presses the submit button once.</summary>
    static void Press()
    {
        // Held for two frames and then released, so the game sees one down and one up; the ten
        // frames after the release let the press take effect before any further press.
        Input.SetButton("UISubmit", true);
        Engine.Step(2);
        Input.SetButton("UISubmit", false);
        Engine.Step(10);
    }

    /// <summary>The player presses continue on the dialog box (a moment after the line shows, twice: the first press
    /// finishes the typing).</summary>
    static void Continue()
    {
        // Eight frames let the line start typing; the first press completes it and the second
        // moves on, so one Continue advances exactly one line in the tests that use it.
        Engine.Step(8);
        Press();
        Press();
    }

    /// <summary>The host's character (the start's prefab), standing at the position.</summary>
    PlayerCharacter Character(Vector3 position)
    {
        // Spawns the host's character from the start's prefab, lets it settle for thirty frames,
        // then moves it; tests choose the position against their triggers, such as z = 2 near the
        // origin against z = 150 far from it.
        player.ServerSpawnPlayerCharacter(CharacterPrefab());
        Engine.Step(30);
        player.SetPosition(position);
        // One frame so the new position is in place before the caller reads the character or its
        // transform.
        Engine.Step(1);
        return player.GetPlayerCharacter();
    }

    /// <summary>A mission prefab as the manager's list holds it: its guid, the missions it waits for, its fields.</summary>
    static T MissionPrefab<T>(string guid, string[] required, params (string field, object value)[] fields) where T : WorldMission
    {
        // The object stays inactive while its GUIDComponent, requirement and fields are set, so
        // the mission's Awake and OnEnable run only after it is fully set up, on SetActive(true)
        // below.
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        // The required guids go into the requirement; most callers pass null, while the Theory on
        // offered dialogs passes two guids so mission B waits for both A and C.
        Set(go.AddComponent<WorldMissionRequirement>(), "missionsCompletedRequired", required);
        T mission = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(mission, field, value);
        // The resource key joins the type name and the guid, so several prefabs of one mission
        // type, as the three WorldMissionWobblyIslandUFOEgg prefabs, get distinct keys.
        Engine.AddResource(go.name + guid, go);
        go.SetActive(true);
        return mission;
    }

    /// <summary>
    /// Fetches the manager's running instance of mission T by guid; it is only useful after
    /// Missions, since it reads WorldMissionManager.Instance.
    /// </summary>
    static T Active<T>(string guid) where T : WorldMission => WorldMissionManager.Instance.GetActiveMission<T>(new Guid(guid));

    /// <summary>A scene object found by its guid (as a camera shot the story looks up).</summary>
    static T WithGuid<T>(string name, string guid) where T : Component
    {
        // Built inactive so the GUIDComponent has its guid string before T and the guid component
        // wake; the scientists find their camera by CameraGuid and the platform cutscene its wheel
        // by the local WheelGuid this way.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        T component = go.AddComponent<T>();
        go.SetActive(true);
        return component;
    }

    /// <summary>A hat registered with the clothing manager and a reward that unlocks it.</summary>
    static (ClothingHat hat, RewardClothesData reward) Hat()
    {
        // The hat sits under an inactive holder, so the hat object stays inactive while it is
        // registered as a resource and with the clothing manager; the returned reward lists that
        // one hat, and tests check it through IsClothingUnlocked.
        GameObject holder = new GameObject("Prefab holder");
        holder.SetActive(false);
        GameObject go = new GameObject("Hat");
        go.transform.SetParent(holder.transform, false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", HatGuid);
        ClothingHat hat = go.AddComponent<ClothingHat>();
        Engine.AddResource("Hat" + HatGuid, go);
        UnitySingleton<ClothingManager>.Instance.Register(new ClothingPiece[] { hat });
        RewardClothesData reward = ScriptableObject.CreateInstance<RewardClothesData>();
        Set(reward, "clothingPieces", new ClothingPiece[] { hat });
        return (hat, reward);
    }

    /// <summary>A trigger volume around the position with the behaviour T set up before it wakes.</summary>
    static T Volume<T>(string name, Vector3 position, params (string field, object value)[] fields) where T : Component
    {
        // A 4 by 4 by 4 trigger box at the position; the tests raise contacts with
        // Engine.BeginContact rather than by moving the character into the box, so where a volume
        // sits only matters to components that measure distance.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(4f, 4f, 4f);
        box.isTrigger = true;
        // T and its fields are set while the object is inactive, so T wakes with its fields
        // already in place when the object is activated.
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(component, field, value);
        go.SetActive(true);
        return component;
    }

    /// <summary>A scene object with a network behaviour (a static object) that the sub-behaviour T takes part in.</summary>
    static T Networked<T>(string name, params (string field, object value)[] fields) where T : Component
    {
        // The StaticObject goes on before T, so T is on a network object when both wake on
        // SetActive(true).
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<StaticObject>();
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(component, field, value);
        go.SetActive(true);
        return component;
    }

    /// <summary>The enter/exit action of a place the player steps into (one seat).</summary>
    static ActionEnterExitInteract Seat(GameObject go)
    {
        // Gives the object one PlayerSeat in a new seat allocation; the returned action is what
        // RequestEnter is called on, as with the pet shop door, and the callers add it to an
        // inactive object before their other components.
        ActionEnterExitInteract action = go.AddComponent<ActionEnterExitInteract>();
        PlayerSeat seat = new GameObject("Seat").AddComponent<PlayerSeat>();
        seat.transform.SetParent(go.transform, false);
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        Set(seats, "playerSeats", new[] { seat });
        Set(action, "seatAllocation", seats);
        return action;
    }

    /// <summary>A trigger collider forwarding its contacts (as a scene's trigger with its unity events).</summary>
    static ColliderTriggerEvent Trigger(string name, Vector3 position)
    {
        // Stays active from the start; both events are given instances so components handed this
        // trigger as their triggerEvent or colliderTrigger can listen to its enter and exit.
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().isTrigger = true;
        ColliderTriggerEvent trigger = go.AddComponent<ColliderTriggerEvent>();
        trigger.onTriggerEnter = new ColliderTriggerUnityEvent();
        trigger.onTriggerExit = new ColliderTriggerUnityEvent();
        return trigger;
    }

    /// <summary>A network prefab (a dynamic object with a body and a collider) registered under its name.</summary>
    static DynamicObject NetPrefab(string name)
    {
        // Registered under its bare name, so each name can be used once per test; Spawn makes the
        // live copies the tests push into drop zones, chutes and dashboards.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        DynamicObject dynamicObject = go.AddComponent<DynamicObject>();
        Engine.AddResource(name, go);
        go.SetActive(true);
        return dynamicObject;
    }

    /// <summary>
    /// Spawns through the network prefab system and keeps the component from the spawn callback;
    /// spawned stays null if that callback has not run within the two stepped frames.
    /// </summary>
    static T Spawn<T>(Component prefab, Vector3 position) where T : Component
    {
        T spawned = null;
        NetworkPrefab.SpawnNetworkPrefab(prefab.gameObject, x => spawned = x.GetComponent<T>(), position);
        Engine.Step(2);
        return spawned;
    }

    /// <summary>A cutscene book of pages (loaded from Addressables under the guid) that fades in and out.</summary>
    static UnityEngine.AddressableAssets.AssetReference CutscenePages(int pages)
    {
        // Page children are named from 1 up, so pages = 2 gives "Page 1" and "Page 2"; the fader
        // is a child as well.
        GameObject go = new GameObject("Cutscene");
        go.SetActive(false);
        UIMissionCutscenePages cutscene = go.AddComponent<UIMissionCutscenePages>();
        Set(cutscene, "pages", Enumerable.Range(1, pages).Select(i => Ui.Child<UIMissionCutscenePage>(go.transform, "Page " + i)).ToArray());
        Set(cutscene, "alphaFader", Ui.Child<UIImageAlphaFade>(go.transform, "Fade"));
        // Registered under the single CutsceneGuid, so each test can have one such book, and the
        // returned AssetReference points at it by that key.
        Engine.AddResource(CutsceneGuid, go);
        return new UnityEngine.AddressableAssets.AssetReference(CutsceneGuid);
    }

    /// <summary>The player reads a cutscene book through: it fades in, a press per page, and it fades out.</summary>
    static void ReadPages(int pages)
    {
        // Sixty frames for the fade in, one Press per page, and seventy frames for the fade out;
        // the island intro test steps the same counts by hand.
        Engine.Step(60);
        for (int i = 0; i < pages; i++)
            Press();
        Engine.Step(70);
    }

    /// <summary>Saved progress of a mission, as a loaded world holds it.</summary>
    static void Saved(string guid, WorldMissionSaveData data) =>
        SaveGameManager.Instance.GetSaveMissionData().GetActiveMissionData(new Guid(guid)).data = JsonUtility.ToJson(data);

    /// <summary>
    /// Starts a contact between the character's body collider and the volume's collider, so it
    /// needs Character to have run; a second Enter on the same volume is preceded by EndContact in
    /// the tests that use one.
    /// </summary>
    void Enter(Component volume) =>
        Engine.BeginContact(player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>(), volume.GetComponent<Collider>());

    /// <summary>The player talks to the interactable and reads its lines to the end.</summary>
    void Talk(IActionEnterExitInteract npc, int lines)
    {
        // Five frames after the request let the first line come up; one Continue per line then
        // reads the dialog through, and lines = 0 leaves the first line on screen for the caller
        // to check.
        npc.RequestEnter(player);
        Engine.Step(5);
        for (int i = 0; i < lines; i++)
            Continue();
    }

    // ---------------------------------------------------------------- dialogs and cutscenes

    [Fact]
    public void DialogNpcHoldsThePlayerInACutsceneLineByLineAndThenGivesItsReward()
    {
        Host();
        WorldMissionManager manager = Missions();
        // The NPC gives a 50 money reward; the asserts below show it is paid only after the last
        // line, not while the dialog runs.
        ActionInteractMissionDialogReward npc = Add<ActionInteractMissionDialogReward>("Npc", ("dialogData", Dialog("Hello", "Take this")), ("rewardDatas", new RewardData[] { MoneyReward(50) }));

        npc.RequestEnter(player);
        Engine.Step(5);
        Assert.Equal("Hello", ShownLine);
        // While the dialog plays the manager counts the player as in a cutscene and gameplay input
        // is turned off; both come back once the last line is done.
        Assert.True(manager.IsPlayingCutscene(player));
        Assert.False(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());
        Continue();
        Assert.Equal("Take this", ShownLine);
        // Still 0 on the second and last line, so the reward waits for the dialog to close.
        Assert.Equal(0, player.GetPlayerControllerEmployment().GetLocalMoney());
        Continue();
        // Twenty extra frames let the box close and the cutscene end before the final checks.
        Engine.Step(20);

        Assert.Null(ShownLine);
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.True(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());
        Assert.Equal(50, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LocalRewardHandsOutItsHatOnceAndThenOffersNothingMore()
    {
        Host();
        (ClothingHat hat, RewardClothesData reward) = Hat();
        // The reward list starts with a null entry; the asserts show the hat reward after it is
        // still given.
        ActionInteractLocalReward chest = Add<ActionInteractLocalReward>("HatChest", ("rewardDatas", new RewardData[] { null, reward }));
        Assert.True(chest.IsAvaliableToEnter(player));

        chest.RequestEnter(player);

        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        // After one enter the chest no longer offers itself, so a second enter cannot hand the hat
        // out again.
        Assert.False(chest.IsAvaliableToEnter(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void InteractPlaysTheDialogOfHigherPriorityRatherThanANearerOne()
    {
        Host();
        Missions();
        // The character's actual position after spawning, used as the centre the two NPCs are
        // placed around.
        Vector3 at = Character(Vector3.zero).GetPlayerTransform().position;
        MissionCommonComponentActionInteractMissionDialog Npc(string line, float x, int priority)
        {
            MissionCommonComponentActionInteractMissionDialog npc = Add<MissionCommonComponentActionInteractMissionDialog>(line,
                ("missionDialog", Dialog(line)), ("priority", priority));
            npc.transform.position = at + new Vector3(x, 0f, 0f);
            // Each NPC gets its own 0.2 sized box collider on its own object.
            npc.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
            return npc;
        }
        // "Near" sits 0.3 from the character with priority 0, "Far" sits 0.8 away on the other
        // side with priority -1; the assert below expects Far's line, so its priority outweighs
        // Near's distance.
        Npc("Near", 0.3f, 0);
        Npc("Far", -0.8f, -1);
        Engine.Step(2);

        // The interact button is held for three frames and released, and three more frames let the
        // chosen NPC's first line show.
        Input.SetButton("ActionEnterExitInteract", true);
        Engine.Step(3);
        Input.SetButton("ActionEnterExitInteract", false);
        Engine.Step(3);

        Assert.Equal("Far", ShownLine);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DialogNpcWaitsForTheCutsceneThePlayerIsInBeforeItsFirstLine()
    {
        Host();
        WorldMissionManager manager = Missions();
        // A plain GameObject serves as the other cutscene's handle; StopCutscene must be given the
        // same object to end it.
        GameObject other = new GameObject("OtherCutscene");
        manager.StartCutscene(other, player);
        ActionInteractMissionDialog npc = Add<ActionInteractMissionDialog>("Npc", ("dialogData", Dialog("At last")));

        npc.RequestEnter(player);
        Engine.Step(30);
        Assert.Null(ShownLine);
        // While the player is in another cutscene the NPC neither shows its line after thirty
        // frames nor offers itself again.
        Assert.False(npc.IsAvaliableToEnter(player));
        manager.StopCutscene(other, player);
        Engine.Step(2);

        // Within two frames of the other cutscene stopping, the waiting dialog starts and itself
        // counts as a cutscene.
        Assert.Equal("At last", ShownLine);
        Assert.True(manager.IsPlayingCutscene(player));
        Continue();
        Engine.Step(10);
        Assert.False(manager.IsPlayingCutscene(player));
        // Once its one line is read the NPC is offered again.
        Assert.True(npc.IsAvaliableToEnter(player));
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(false, false, false)] // the mission it waits for is not done
    [InlineData(true, false, false)]  // done, but the mission that must be running has not started (it waits for another)
    [InlineData(true, true, true)]
    public void DialogNpcIsOfferedOnlyOnceItsMissionsAreDoneAndRunning(bool firstDone, bool otherDone, bool offered)
    {
        const string MissionC = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4e03";
        Host();
        // Mission B requires both A and C to be completed, while A and C have no requirements.
        Missions(MissionPrefab<WorldMissionWobblyIslandUFOEgg>(MissionA, null), MissionPrefab<WorldMissionWobblyIslandUFOEgg>(MissionC, null),
            MissionPrefab<WorldMissionWobblyIslandUFOEgg>(MissionB, new[] { MissionA, MissionC }));
        // HandRecipe completes a WorldMissionWobblyIslandUFOEgg mission, as the third case shows:
        // with A and C both handed, B starts and the NPC is offered.
        if (firstDone)
            Active<WorldMissionWobblyIslandUFOEgg>(MissionA).HandRecipe();
        if (otherDone)
            Active<WorldMissionWobblyIslandUFOEgg>(MissionC).HandRecipe();
        // The NPC needs A completed and B active. Cases: (false, false) A not done, not offered;
        // (true, false) A done but B still waits for C and is not active, not offered; (true,
        // true) both conditions hold, offered.
        ActionInteractMissionDialog npc = Add<ActionInteractMissionDialog>("Npc", ("dialogData", Dialog("Hi")),
            ("requiredMissionsCompleted", new[] { MissionA }), ("requiredMissionsActive", new[] { MissionB }));

        Assert.Equal(offered, npc.IsAvaliableToEnter(player));
    }

    [Fact]
    public void CutsceneWhoseHandleIsDestroyedEndsForItsPlayerAndGivesTheCameraBack()
    {
        Host();
        Character(Vector3.zero);
        WorldMissionManager manager = Missions();
        // The camera focus before the cutscene, compared by reference at the end.
        CameraFocus before = player.GetCurrentCameraFocus();
        GameObject director = new GameObject("CutsceneDirector");
        CameraFocusTransition shot = new GameObject("Shot").AddComponent<CameraFocusTransition>();

        // The director object is the cutscene's handle; the shot then takes the owner's camera
        // focus.
        manager.StartCutscene(director, player);
        player.SetOwnerCameraFocus(shot, true);
        Engine.Step(2);
        Assert.False(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());
        // Destroy acts at the end of the frame; the fifteen frames after it give the manager time
        // to see the handle gone, end the cutscene, hand the earlier camera focus back and
        // re-enable input.
        UnityEngine.Object.Destroy(director);
        Engine.Step(15);

        Assert.False(manager.IsPlayingCutscene(player));
        Assert.Same(before, player.GetCurrentCameraFocus());
        Assert.True(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CutsceneShotTakesTheCameraAtOnceAndMovesItThereOverItsDuration()
    {
        Host();
        Character(Vector3.zero);
        Transform camera = player.GetGameplayCamera().transform;
        CameraFocusTransition shot = new GameObject("Shot").AddComponent<CameraFocusTransition>();
        // The shot is ten units above the origin, where the character stands.
        shot.transform.position = new Vector3(0f, 10f, 0f);

        // Called without waiting, as MountainBaseUFOMissionInitial does before its dialog.
        shot.SetToCamera(new[] { player });
        // The focus switches as soon as SetToCamera is called, before any frame is stepped.
        Assert.Same(shot, player.GetCurrentCameraFocus());

        Engine.Step(30);
        // Thirty frames in, the camera is between 5 and 7 high, part of the way from its start
        // behind the character to the shot.
        Assert.InRange(camera.position.y, 5f, 7f); // about halfway up from behind the character
        Engine.Step(32);
        // After 62 frames in all, the camera has reached the shot; the precision argument 3
        // compares both heights rounded to three decimals.
        Assert.Equal(10f, camera.position.y, 3);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CommonMissionCutscenePlaysWhenItsVariableIsReachedAndMovesTheStoryOn()
    {
        Host();
        // Two units from the origin, where the cutscene object stands; the other variant starts
        // the character 150 units away to show the cutscene does not play then.
        Character(new Vector3(0f, 0f, 2f));
        WorldMissionManager manager = StepOneCutscene();
        Engine.Step(2);
        Assert.Null(ShownLine);

        // Setting step to 1 meets AtStepOne's requirement; the line shows within two frames
        // without any trigger contact.
        StepVar().SetVariable(1);
        Engine.Step(2);
        Assert.Equal("Step one is done", ShownLine);
        Assert.True(manager.IsPlayingCutscene(player));
        Continue();
        Engine.Step(10);

        // The cutscene's completedDialogVar, ToStepTwo, moves step to 2 once its dialog is read,
        // and mission A counts as started.
        Assert.Equal(2, StepVar().GetVariable());
        Assert.Null(ShownLine);
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.True(manager.GetMission(new Guid(MissionA)).HasMissionStarted());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CommonMissionCutsceneReachedWithNoPlayerNearPlaysOnceItsVariableIsReachedAgainWithThePlayerNear()
    {
        Host();
        // 150 units from the cutscene at the origin, far enough that reaching step 1 does not play
        // it.
        Character(new Vector3(0f, 0f, 150f));
        WorldMissionManager manager = StepOneCutscene();
        Engine.Step(2);

        StepVar().SetVariable(1);
        Engine.Step(2);
        Assert.Null(ShownLine);
        // Step stays 1 because the cutscene did not play, so its completedDialogVar never ran.
        Assert.Equal(1, StepVar().GetVariable());

        player.SetPosition(new Vector3(0f, 0f, 2f));
        // Step goes back to 0 and then to 1 again so the requirement sees a fresh change to 1 now
        // that the character is near.
        StepVar().SetVariable(0);
        StepVar().SetVariable(1);
        Engine.Step(2);
        Assert.Equal("Step one is done", ShownLine);
        Assert.True(manager.IsPlayingCutscene(player));
        Continue();
        Engine.Step(10);

        Assert.Equal(2, StepVar().GetVariable());
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SimpleCutsceneStoppedMidDialogLetsThePlayerGoAndPlaysAgain(bool bDeactivated)
    {
        Host();
        // Mission A with its step variable; the simple cutscene below has no radius or trigger,
        // only its requirement, dialog and setter.
        WorldMissionManager manager = StepMission();
        MissionCommonComponentSimpleCutscene cutscene = Add<MissionCommonComponentSimpleCutscene>("SimpleCutscene",
            ("requirements", new[] { AtStepOne() }), ("missionDialog", Dialog("Wait here")), ("completedCutsceneVarSet", new[] { ToStepTwo() }));
        Engine.Step(2);

        StepVar().SetVariable(1);
        Engine.Step(2);
        // Reaching step 1 starts the cutscene and its only line.
        Assert.Equal("Wait here", ShownLine);
        // Stopped by its variable moving away, or by its object being deactivated (the variable then moves while it
        // is inactive, so no Check runs).
        cutscene.gameObject.SetActive(!bDeactivated);
        StepVar().SetVariable(0);
        Engine.Step(10);
        // Ten frames after step left 1, the dialog is gone, the player is out of the cutscene and
        // gameplay input is back, in both variants.
        Assert.Null(ShownLine);
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.True(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());

        // Played again to its end, its setter moves the step on (and so stops it) as it lets the player go.
        cutscene.gameObject.SetActive(true);
        // Active again with step back at 1, the cutscene plays from its first line.
        StepVar().SetVariable(1);
        Engine.Step(2);
        Assert.Equal("Wait here", ShownLine);
        Continue();
        Engine.Step(10);
        Assert.Equal(2, StepVar().GetVariable());
        Assert.False(manager.IsPlayingCutscene(player));
        // Besides no exceptions, no logged error mentions a cutscene, so the stop and restart
        // leave nothing dangling.
        Assert.DoesNotContain(errors, x => x.Contains("cutscene"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RequirementAgainstAnotherVariableIsCheckedAgainWhenOnlyThatVariableChanges()
    {
        Host();
        // Mission A gets a second variable, "target", after "step".
        StepMission(new WorldMissionCommonVariable { name = "target", guid = Target });
        MissionCommonVar target = new MissionCommonVar();
        Set(target, "missionGUID", MissionA);
        Set(target, "variableGUIDStr", Target);
        // The requirement compares step against the target variable instead of a fixed value, true
        // only when the two are equal.
        MissionCommonComponentRequirement atTarget = Add<MissionCommonComponentRequirement>("AtTarget", ("requirements", new[] {
            new MissionCommonComponentRequirementData { variable = StepVar(), bCompareAgainstVariable = true, compareVar = target, compare = CommonMissionCompareRequirement.Equal } }));
        GameObject gate = new GameObject("OpenGate");
        // The gate object is shown only while the requirement is complete.
        Add<MissionCommonComponentVisibility>("GateVisibility", ("requirements", new[] { atTarget }), ("showWhenComplete", new[] { gate }));
        // Step 2 against target's starting value leaves the gate hidden; the assert reads it with
        // no frame stepped, so visibility updates inside SetVariable.
        StepVar().SetVariable(2);
        Assert.False(gate.activeSelf);

        // Only target changes here, to 2, matching step's 2, and the gate appears at once; the
        // requirement reacts to changes of the compared variable too, not just its own.
        target.SetVariable(2);
        Assert.True(gate.activeSelf);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// A fresh reference to mission A's step variable on each call; separate instances read and
    /// write the same value, as the tests set it through one and read it back through another.
    /// </summary>
    static MissionCommonVar StepVar()
    {
        MissionCommonVar variable = new MissionCommonVar();
        Set(variable, "missionGUID", MissionA);
        Set(variable, "variableGUIDStr", Step);
        return variable;
    }

    /// <summary>Mission A with a "step" variable (and any more); it completes at step 3.</summary>
    static WorldMissionManager StepMission(params WorldMissionCommonVariable[] more) => Missions(MissionPrefab<WorldMissionCommon>(MissionA, null,
        ("variables", more.Prepend(new WorldMissionCommonVariable { name = "step", guid = Step }).ToArray()),
        ("missionRequirements", new[] { new WorldMissionCommonRequirements { subRequirements = new[] {
            new WorldMissionCommonRequirementData { variableGUIDStr = Step, compareValue = 3, compare = CommonMissionCompareRequirement.GreaterThanEqualTo } } } })));

    /// <summary>
    /// Complete only while step equals 1.
    /// </summary>
    static MissionCommonComponentRequirement AtStepOne() => Add<MissionCommonComponentRequirement>("AtStepOne", ("requirements",
        new[] { new MissionCommonComponentRequirementData { variable = StepVar(), compare = CommonMissionCompareRequirement.Equal, compareValue = 1 } }));

    /// <summary>
    /// Sets step to 2 when it runs; the cutscene tests read that 2 back to show the setter fired.
    /// </summary>
    static MissionCommonVarSetter ToStepTwo()
    {
        MissionCommonVarSetter toStepTwo = new MissionCommonVarSetter();
        Set(toStepTwo, "variable", StepVar());
        Set(toStepTwo, "setterType", MissionCommonVarSetter.MissionCommonVarSetterType.Set);
        Set(toStepTwo, "setValue", 2);
        return toStepTwo;
    }

    /// <summary>Mission A with a "step" variable, and a cutscene near the origin that plays at step 1 and
    /// moves the story on to step 2.</summary>
    WorldMissionManager StepOneCutscene()
    {
        // Mission A with its step variable; the cutscene is a network object at the origin that
        // plays at step 1 for players within its radius.
        WorldMissionManager manager = StepMission();
        // Its startDialogVar is a blank setter and it has no extra lines; the Porch trigger sits
        // 30 units away and is never entered, so the cutscene starts from the variable alone.
        Networked<MissionCommonComponentCutscene>("StepOneCutscene", ("cutsceneRadius", Add<PlayerControllersRadius>("CutsceneRadius")),
            ("triggerEvent", Volume<WobblyPlayerCharacterTrigger>("Porch", new Vector3(0f, 0f, 30f))), ("startDialogVar", new MissionCommonVarSetter()),
            ("requirements", new[] { AtStepOne() }), ("missionDialog", Dialog("Step one is done")), ("lines", new MissionCommonComponentMissionDialogLineData[0]),
            ("completedDialogVar", ToStepTwo()));
        return manager;
    }

    // ---------------------------------------------------------------- the island's story

    [Fact]
    public void IslandIntroHoldsBackTheCharacterUntilTheOpeningPagesAreRead()
    {
        Host();
        // The intro's player transform, placed away from the origin so the assert can show the
        // player is held at this exact object.
        Transform start = new GameObject("IntroStart").transform;
        start.position = new Vector3(7f, 0f, 3f);
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandIntro>(MissionA, null,
            ("cutsceneReference", CutscenePages(2)), ("playerTransform", start)));
        Engine.Step(10);

        // Ten frames after the manager starts, the intro is running: the player may not have a
        // character yet and is tied to the start transform.
        Assert.False(player.IsAllowedPlayerCharacter());
        Assert.Same(start, player.GetPlayerTransform());
        Engine.Step(60); // the pages fade in
        Press();
        // After the first of two pages the mission is still active; it completes only after the
        // last page and the fade out.
        Assert.True(manager.IsMissionActive(new Guid(MissionA)));
        Press();
        Engine.Step(70); // and out

        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.True(player.IsAllowedPlayerCharacter());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void IslandIntroStillLetsTheCharacterInWhenItsCutsceneIsTakenAway()
    {
        Host();
        // The same intro without a start transform.
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandIntro>(MissionA, null, ("cutsceneReference", CutscenePages(2))));
        Engine.Step(60);

        // The pages object is destroyed while it is showing, sixty frames in.
        UnityEngine.Object.Destroy(UnityEngine.Object.FindObjectOfType<UIMissionCutscenePages>().gameObject);
        Engine.Step(2);

        // Two frames later the intro is complete and the character is allowed, as if the pages had
        // been read.
        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.True(player.IsAllowedPlayerCharacter());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void MuseumGuideGreetsThePlayerWalkingInOnceAndStartsTheMuseumMission()
    {
        Host();
        Character(new Vector3(0f, 0f, 3f));
        // The museum intro starts mission B, the museum mission, when its greeting ends.
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandMuseumIntro>(MissionA, null, ("startMissionGUIDStr", MissionB)),
            MissionPrefab<WorldMissionMuseum>(MissionB, null));
        CameraFocusLookAt guideCamera = new GameObject("GuideCamera").AddComponent<CameraFocusLookAt>();
        ColliderTriggerEvent door = Trigger("MuseumDoor", Vector3.zero);
        // The guide listens to the door trigger and takes the camera to the guide camera while it
        // talks.
        Add<WobblyIslandMusumIntro>("MuseumGuide", ("colliderTrigger", door), ("missionDialog", Dialog("Welcome", "Find the artifacts")),
            ("cameraFocus_MuseumGuy", guideCamera));
        Engine.Step(2);
        Collider body = player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>();

        // Walking through the door starts the greeting as a cutscene with the guide camera's
        // focus.
        Engine.BeginContact(body, door.GetComponent<Collider>());
        Engine.Step(2);
        Assert.Equal("Welcome", ShownLine);
        Assert.Same(guideCamera, player.GetCurrentCameraFocus());
        Assert.True(manager.IsPlayingCutscene(player));
        Continue();
        Continue();
        Engine.Step(10);

        // After both lines the intro counts as played, mission B has started, the cutscene is over
        // and the focus has left the guide camera.
        Assert.True(Active<WorldMissionWobblyIslandMuseumIntro>(MissionA).HasPlayedIntro());
        Assert.True(Active<WorldMissionMuseum>(MissionB).HasMissionStarted());
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.NotSame(guideCamera, player.GetCurrentCameraFocus());
        // The body leaves the door and walks in again sixty frames later; no line shows, so the
        // greeting plays once.
        Engine.EndContact(body, door.GetComponent<Collider>());
        Engine.Step(60);
        Engine.BeginContact(body, door.GetComponent<Collider>());
        Engine.Step(5);
        Assert.Null(ShownLine);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ScientistsFoundAfterTheLabIntroCompleteTheMissionAndHandOutTheirOutfit()
    {
        Host();
        Character(new Vector3(0f, 0f, 2f));
        (ClothingHat hat, RewardClothesData outfit) = Hat();
        // The hat serves as the scientists' outfit reward.
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandFindScientists>(MissionA, null, ("scientistOutfitReward", outfit)));
        // The camera the scientists look up through CameraGuid.
        WithGuid<CameraFocusLookAt>("ShrinkMachineCamera", CameraGuid);
        // A trigger volume at the origin whose two line intro starts the find scientists mission.
        LabIntroScientistCutscene intro = Volume<LabIntroScientistCutscene>("LabIntro", Vector3.zero,
            ("findScientistMissionGUIDStr", MissionA), ("introDialog", Dialog("Help us", "Find them")));
        // Four scientists, one per FindScientistsType, all tied to mission A and to the same
        // camera guid.
        LabScientist[] scientists = new[] { FindScientistsType.Scientist_1, FindScientistsType.Scientist_2, FindScientistsType.Scientist_3, FindScientistsType.Scientist_4 }
            .Select(type => Add<LabScientist>("Scientist " + type, ("scientistType", type), ("findScientistMissionGuidStr", MissionA), ("cameraFocusGUIDStr", CameraGuid),
                ("foundDialog", Dialog("You found me")), ("alreadyFoundDialog", Dialog("Again?")), ("foundAllDialog", Dialog("Thanks")))).ToArray();
        WorldMissionWobblyIslandFindScientists mission = Active<WorldMissionWobblyIslandFindScientists>(MissionA);
        Assert.False(scientists[0].IsAvaliableToEnter(player) && mission.HasPlayedIntro());

        // Entering the intro volume shows its first line within five frames.
        Enter(intro);
        Engine.Step(5);
        Assert.Equal("Help us", ShownLine);
        Continue();
        Continue();
        Engine.Step(20);
        // After both lines and twenty frames the intro is marked played and the mission has
        // started.
        Assert.True(mission.HasPlayedIntro());
        Assert.True(mission.HasMissionStarted());

        // Each scientist is talked to for one line, then 240 frames pass before the next.
        foreach (LabScientist scientist in scientists)
        {
            Talk(scientist, 1);
            Engine.Step(240);
        }

        // After the fourth scientist the mission is complete and the outfit's hat is unlocked.
        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void UfoPartsBroughtToTheLabAreCollectedAfterTheirDialogAndTheLastBuildsTheUfo()
    {
        Host();
        Character(new Vector3(0f, 0f, 3f));
        // Keys, Battery and Fuel are combined with bitwise OR, so the loaded progress holds three
        // collected parts and the Fuse is the one still missing.
        Saved(MissionA, new MissionBuildUFOData { collectedParts = MissionBuildUFOPart.Keys | MissionBuildUFOPart.Battery | MissionBuildUFOPart.Fuel });
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandBuildUFO>(MissionA, null, ("cutsceneReference", CutscenePages(1))));
        WorldMissionWobblyIslandBuildUFO mission = Active<WorldMissionWobblyIslandBuildUFO>(MissionA);
        // The lab entrance volume that starts the UFO mission's first dialog.
        WobblyPlayerCharacterTrigger lab = Volume<WobblyPlayerCharacterTrigger>("LabEntrance", Vector3.zero);
        PlayerControllersRadius radius = Add<PlayerControllersRadius>("CutsceneRadius");
        Add<MountainBaseUFOMissionInitial>("UfoIntro", ("characterTrigger", lab), ("ufoMissionGUIDStr", MissionA), ("cutsceneRadius", radius),
            ("initialDialog", Dialog("Build us a UFO")));
        // One network prefab per part, in the order keys, battery, fuse, fuel, matching the fields
        // they fill below.
        DynamicObject[] parts = new[] { "Keys", "Battery", "Fuse", "Fuel" }.Select(NetPrefab).ToArray();
        ColliderTriggerEvent dropZone = Trigger("UfoDropZone", new Vector3(5f, 0f, 0f));
        Add<MountainBaseUFOMission>("UfoTerminal", ("missionGUIDStr", MissionA), ("triggerEvent", dropZone), ("keysPrefab", parts[0]), ("batteryPrefab", parts[1]),
            ("fusePrefab", parts[2]), ("fuelPrefab", parts[3]), ("cutsceneRadius", radius), ("fuseCollectDialog", Dialog("A fuse!")), ("foundAllDialog", Dialog("That's all of them")));
        // The terminal is built inactive: its seat action, then a phone that shows the lights when
        // mission A completes.
        GameObject terminal = new GameObject("UfoTelephoneTerminal");
        terminal.SetActive(false);
        Seat(terminal);
        GameObject lights = new GameObject("TerminalLights");
        MountainBaseTelephoneBoxUFO ufoPhone = terminal.AddComponent<MountainBaseTelephoneBoxUFO>();
        Set(ufoPhone, "completedMissionStr", MissionA);
        Set(ufoPhone, "showWhenCompleted", new[] { lights });
        terminal.SetActive(true);
        Engine.Step(2);
        // Before the mission is complete the lights are off and the terminal cannot be entered.
        Assert.False(lights.activeSelf);
        Assert.False(ufoPhone.GetActionEnterExitInteract().IsAvaliableToEnter(player));
        // The fuse is spawned where the drop zone stands.
        DynamicObject fuse = Spawn<DynamicObject>(parts[2], new Vector3(5f, 0f, 0f));

        Enter(lab);
        Engine.Step(2);
        Assert.Equal("Build us a UFO", ShownLine);
        Continue();
        Engine.Step(10);
        // The initial dialog marks itself played and starts the mission.
        Assert.True(mission.HasPlayedInitial() && mission.HasMissionStarted());

        Engine.BeginContact(fuse.GetComponent<Collider>(), dropZone.GetComponent<Collider>());
        Engine.Step(3);
        // A destroyed Unity object converts to false, so this shows the fuse was removed within
        // three frames of touching the drop zone.
        Assert.False(fuse);
        Assert.Equal("A fuse!", ShownLine);
        // The fuse counts as collected only once its dialog is continued, not when it is dropped.
        Assert.False(mission.HasCollected(MissionBuildUFOPart.Fuse));
        Continue();
        Engine.Step(80);
        // Eighty frames after that line, the fuse is recorded and, with all four parts in, the
        // found all dialog follows.
        Assert.True(mission.HasCollected(MissionBuildUFOPart.Fuse));
        Assert.Equal("That's all of them", ShownLine);
        Continue();
        // The one page book plays last and completes the mission, which turns on the lights and
        // opens the terminal.
        ReadPages(1);

        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.True(lights.activeSelf);
        Assert.True(ufoPhone.GetActionEnterExitInteract().IsAvaliableToEnter(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LastScrollFoundInItsChestAndHandedInAtTheTableCompletesTheScrollHunt()
    {
        Host();
        Character(new Vector3(0f, 0f, 1f));
        // Three scrolls, combined with bitwise OR, saved as both found and delivered, so the
        // falling rocks scroll is the one still to find.
        const AncientTrialsScrollChestType threeScrolls = AncientTrialsScrollChestType.PondCave | AncientTrialsScrollChestType.CoinCave | AncientTrialsScrollChestType.ZiplineCave;
        Saved(MissionA, new WorldMissionWobblyIslandAncientTrialsData { bIntro = true, foundScrolls = threeScrolls, deliveredScrolls = threeScrolls });
        Missions(MissionPrefab<WorldMissionWobblyIslandAncientTrials>(MissionA, null));
        WorldMissionWobblyIslandAncientTrials mission = Active<WorldMissionWobblyIslandAncientTrials>(MissionA);
        // The chest holds the remaining scroll and has a line for finding it and one for when it
        // has not been delivered.
        AncientTrialScrollChest chest = Add<AncientTrialScrollChest>("FallingRocksChest", ("scrollChestType", AncientTrialsScrollChestType.FallingRocksCave),
            ("ancientMissionGUIDStr", MissionA), ("unlockedDialog", Dialog("A scroll!")), ("notDeliveredDialog", Dialog("Take it to the table")));
        // The table volume is 30 units away; the player is moved beside it before entering.
        WobblyPlayerCharacterTrigger table = Volume<WobblyPlayerCharacterTrigger>("ScrollTable", new Vector3(0f, 0f, 30f));
        Networked<AncientTrialMissionScrollDeliver>("ScrollDeliver", ("deliverTrigger", table), ("controllersRadius", Add<PlayerControllersRadius>("Radius")),
            ("foundScrollDialog", new[] { Dialog("One more for the table") }), ("foundMultipleScrollsDialog", Dialog("So many")),
            ("lastScrollHandedDialog", Dialog("That was the last one")));
        Engine.Step(2);

        // One line at the chest finds its scroll, bringing the collected count from 3 to 4.
        Talk(chest, 1);
        Engine.Step(10);
        Assert.True(mission.IsScrollFound(AncientTrialsScrollChestType.FallingRocksCave));
        Assert.Equal(4, mission.GetScrollsCollectedCount());
        // A second visit opens the chest's dialog without advancing it, and its line is the
        // reminder to deliver the scroll.
        Talk(chest, 0);
        Assert.Equal("Take it to the table", ShownLine);
        Continue();

        // The character is moved next to the table before the contact, within the deliver
        // component's radius.
        player.SetPosition(new Vector3(0f, 0f, 31f));
        Engine.Step(2);
        Enter(table);
        Engine.Step(2);
        // The delivery is recorded at once, and the found scroll line shows.
        Assert.True(mission.HasDeliveredAllScrolls());
        Assert.Equal("One more for the table", ShownLine);
        Continue();
        Engine.Step(20);
        // After that line and twenty frames the last scroll line follows, since this was the last
        // one.
        Assert.Equal("That was the last one", ShownLine);
        Continue();
        Engine.Step(10);

        Assert.True(mission.HasPlayedAllScrollsDelivered());
        Assert.False(WorldMissionManager.Instance.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AncientTrialsEndWithTheHoverboardCutsceneAndTheArchaeologistsLastWord()
    {
        Host();
        Character(new Vector3(0f, 0f, 3f));
        (ClothingHat hat, RewardClothesData hatReward) = Hat();
        const AncientTrialsScrollChestType allScrolls = (AncientTrialsScrollChestType)15;
        // The save has the intro, scrolls, their scene and the hat all done, leaving only the
        // trials and the post trials talk.
        Saved(MissionA, new WorldMissionWobblyIslandAncientTrialsData { bIntro = true, foundScrolls = allScrolls, deliveredScrolls = allScrolls,
            bHasAllScrollsDeliveredPlayed = true, bHasDeliveredHat = true });
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandAncientTrials>(MissionA, null, ("ancientTrialHatReward", hatReward)));
        WorldMissionWobblyIslandAncientTrials mission = Active<WorldMissionWobblyIslandAncientTrials>(MissionA);
        PlayerControllersRadius radius = Add<PlayerControllersRadius>("CutsceneRadius");
        GameObject hoverboard = new GameObject("Hoverboard");
        WobblyPlayerCharacterTrigger altar = Volume<WobblyPlayerCharacterTrigger>("TrialsAltar", Vector3.zero);
        Networked<AncientTrialMissionCompleteTrials>("CompleteTrials", ("missionGUIDStr", MissionA), ("completeTrigger", altar), ("cutsceneRadius", radius),
            ("hoverboardGameObject", hoverboard), ("hoverboardUnlockParticle", new GameObject("Sparkles").AddComponent<BaseParticle>()),
            ("textDialog", Dialog("The trials", "are complete")));
        WobblyPlayerCharacterTrigger camp = Volume<WobblyPlayerCharacterTrigger>("ArchaeologistCamp", new Vector3(0f, 0f, 20f));
        Networked<AncientTrialMissionPostTrials>("PostTrials", ("characterTrigger", camp), ("controllersRadius", radius), ("postTrialsDialog", Dialog("Well done")));
        Engine.Step(2);
        // The saved hat flag makes the hat unlocked on load, and the hoverboard is shown before
        // the trials are completed.
        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(hat));
        Assert.True(hoverboard.activeSelf);

        // Entering the camp first shows nothing, since the trials are not yet complete.
        Enter(camp);
        Engine.Step(5);
        Assert.Null(ShownLine);
        Enter(altar);
        // Ninety five frames after entering the altar, the trials dialog's first line shows.
        Engine.Step(95);
        Assert.Equal("The trials", ShownLine);
        Continue();
        Continue();
        Engine.Step(300);
        // Three hundred frames after both lines the hoverboard is hidden and the trials are
        // complete, but the mission is not complete yet.
        Assert.False(hoverboard.activeSelf);
        Assert.True(mission.HasCompletedTrials());
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.False(manager.IsMissionCompleted(new Guid(MissionA)));

        // The contact begun at the camp earlier is ended first, so the next Enter is a new entry.
        Engine.EndContact(player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>(), camp.GetComponent<Collider>());
        Engine.Step(2);
        Enter(camp);
        Engine.Step(2);
        Assert.Equal("Well done", ShownLine);
        Continue();
        Engine.Step(10);

        // The post trials line is what completes the mission.
        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(false, "Bring them to the table")]
    [InlineData(true, "Now find my hat")]
    public void ArchaeologistSendsThePlayerAfterTheHatOnceTheLastScrollsSceneHasPlayed(bool bScrollsScenePlayed, string expected)
    {
        Host();
        const AncientTrialsScrollChestType allScrolls = (AncientTrialsScrollChestType)15;
        // Everything is found and delivered; only bHasAllScrollsDeliveredPlayed changes between
        // cases, which chooses between the delivered line and the hat line.
        Saved(MissionA, new WorldMissionWobblyIslandAncientTrialsData { bIntro = true, foundScrolls = allScrolls, deliveredScrolls = allScrolls,
            bHasAllScrollsDeliveredPlayed = bScrollsScenePlayed });
        Missions(MissionPrefab<WorldMissionWobblyIslandAncientTrials>(MissionA, null));
        AncientTrialArchaeologistMissionDialog archaeologist = Add<AncientTrialArchaeologistMissionDialog>("Archaeologist", ("missionGUIDStr", MissionA),
            ("scrollMissionDialog", Dialog("Find my scrolls")), ("deliveredAllScrollsDialog", Dialog("Bring them to the table")),
            ("findingHatDialog", Dialog("Now find my hat")), ("deliveredHatScrollsDialog", Dialog("The trials await")));

        archaeologist.RequestEnter(player);
        Engine.Step(5);

        Assert.Equal(expected, ShownLine);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void FishermansCutsceneAfterEveryFishEndsTheSuperYachtMissionAndOpensItsPhoneBox()
    {
        Host();
        Character(new Vector3(0f, 0f, 3f));
        // All fish are already found, so only the fisherman's closing cutscene is left.
        Saved(MissionA, new WorldMissionWobblyIslandFishingSuperYachtData { bFoundAllFishes = true });
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandFishingSuperYacht>(MissionA, null));
        // The phone box is built inactive: its seat, its TelephoneBox, and the super yacht
        // component with the sign it shows when available.
        GameObject box = new GameObject("YachtPhoneBox");
        box.SetActive(false);
        Seat(box);
        TelephoneBox phone = box.AddComponent<TelephoneBox>();
        GameObject sign = new GameObject("AvailableSign");
        Set(box.AddComponent<SuperYachtFishingTelephoneBox>(), "superYachtMissionGuidStr", MissionA);
        Set(box.GetComponent<SuperYachtFishingTelephoneBox>(), "avaliableGameObject", sign);
        box.SetActive(true);
        SuperYachtFishingNPCDialogInteract fisherman = Add<SuperYachtFishingNPCDialogInteract>("OldFisherman", ("superYachtMissionGuidStr", MissionA),
            ("cutsceneRadius", Add<PlayerControllersRadius>("CutsceneRadius")), ("collectedAllFishDialogCutscene", Dialog("You caught them all")),
            ("collectedAllFishDialog", Dialog("Enjoy the yacht")));
        Engine.Step(2);
        // Before the mission completes, the sign is hidden and the phone box cannot be entered.
        Assert.False(sign.activeSelf);
        Assert.False(phone.GetActionEnterExitInteract().IsAvaliableToEnter(player));

        // One line with the fisherman completes the mission, which shows the sign and opens the
        // phone box.
        Talk(fisherman, 1);
        Engine.Step(10);

        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.True(sign.activeSelf);
        Assert.True(phone.GetActionEnterExitInteract().IsAvaliableToEnter(player));
        // Talking again shows the after mission line instead of the cutscene's.
        Talk(fisherman, 0);
        Assert.Equal("Enjoy the yacht", ShownLine);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void UnspeakablePetCluesFollowThePetShopAndTheLastOneEndsTheMissionWithItsCutscene()
    {
        Host();
        Character(Vector3.zero);
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandUnspeakablePet>(MissionA, null));
        GameObject shop = new GameObject("PetShop");
        shop.SetActive(false);
        shop.AddComponent<StaticObject>();
        // The shop's door is its seat action, and the shop component is handed that same action.
        ActionEnterExitInteract door = Seat(shop);
        Set(shop.AddComponent<UnspeakablePetMissionPetShop>(), "actionInteract", door);
        Set(shop.GetComponent<UnspeakablePetMissionPetShop>(), "worldMissionGUIDStr", MissionA);
        shop.SetActive(true);
        // Each clue needs the state before it; the first needs SeenPetShop and records FirstClue,
        // the second needs FirstClue and records SecondClue.
        UnspeakablePetMissionClueAction first = Add<UnspeakablePetMissionClueAction>("FirstClue", ("dialogData", Dialog("A clue")), ("missionGUID", MissionA),
            ("requiredCompleted", new[] { MissionUnspeakablePet.SeenPetShop }), ("state", MissionUnspeakablePet.FirstClue));
        UnspeakablePetMissionClueAction second = Add<UnspeakablePetMissionClueAction>("SecondClue", ("dialogData", Dialog("Another clue")), ("missionGUID", MissionA),
            ("requiredCompleted", new[] { MissionUnspeakablePet.FirstClue }), ("state", MissionUnspeakablePet.SecondClue));
        UnspeakablePetMissionLastPetCutscene cutscene = Add<UnspeakablePetMissionLastPetCutscene>("LastPetCutscene", ("missionGUIDStr", MissionA));
        // The last clue needs SecondClue and plays the last pet cutscene.
        UnspeakablePetMissionLastAction last = Add<UnspeakablePetMissionLastAction>("LastClue", ("dialogData", Dialog("It was you")), ("missionGUID", MissionA),
            ("requiredCompleted", new[] { MissionUnspeakablePet.SecondClue }), ("cutscene", cutscene));
        Engine.Step(2);
        WorldMissionWobblyIslandUnspeakablePet mission = Active<WorldMissionWobblyIslandUnspeakablePet>(MissionA);
        // Before the shop is seen, the first clue is not offered.
        Assert.False(first.IsAvaliableToEnter(player));

        // Entering the shop records SeenPetShop, which offers the first clue but not yet the
        // second.
        door.RequestEnter(player);
        Engine.Step(2);
        Assert.True(mission.IsCompleted(MissionUnspeakablePet.SeenPetShop));
        Assert.True(first.IsAvaliableToEnter(player));
        Assert.False(second.IsAvaliableToEnter(player));
        Talk(first, 1);
        Engine.Step(20);
        Assert.True(mission.IsCompleted(MissionUnspeakablePet.FirstClue));
        Talk(second, 1);
        Engine.Step(20);
        Assert.True(last.IsAvaliableToEnter(player));
        Talk(last, 1);
        Engine.Step(20);

        // After the last clue the mission is complete, the cutscene object is inactive again and
        // no cutscene is playing.
        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.False(cutscene.gameObject.activeSelf);
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(true, "What a recipe!")]
    [InlineData(false, "Build the UFO first")]
    public void EggRecipeBroughtToTheLabIsTakenOnlyOnceTheUfoIsBuilt(bool ufoBuilt, string said)
    {
        Host();
        Character(new Vector3(0f, 0f, 2f));
        // When ufoBuilt is true, mission B, the UFO build mission, is completed in the save before
        // the manager is made.
        if (ufoBuilt)
            SaveGameManager.Instance.GetSaveMissionData().Complete(new Guid(MissionB));
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandUFOEgg>(MissionA, null));
        SciencePackage recipe = new SciencePackage { scienceLiquid = ScienceLiquid.Purple, scienceOre = ScienceOre.Gold, scienceVegitable = ScienceVegitable.Tomato };
        DynamicObject containerPrefab = NetPrefab("ScienceContainer");
        // The container prefab is deactivated while the science container and its empty mesh lists
        // are added, so the component wakes with its lists set.
        containerPrefab.gameObject.SetActive(false);
        MountainBaseScienceSmallContainer contents = containerPrefab.gameObject.AddComponent<MountainBaseScienceSmallContainer>();
        Set(contents, "liquidMeshDatas", new List<ScienceLiquidMeshData>());
        Set(contents, "oreMeshDatas", new List<ScienceOreMeshData>());
        Set(contents, "vegitableMeshDatas", new List<ScienceVegitableMeshData>());
        containerPrefab.gameObject.SetActive(true);
        ColliderTriggerEvent hatch = Trigger("EggHatch", new Vector3(3f, 0f, 0f));
        // The egg lab compares delivered packages with the recipe and checks mission B before
        // taking one.
        Networked<MountainBaseUFOEggMission>("EggLab", ("missionGUIDStr", MissionA), ("missionBuildUFOGUIDStr", MissionB), ("eggUFORecipe", recipe),
            ("fuelPrefab", containerPrefab), ("triggerEvent", hatch), ("cutsceneRadius", Add<PlayerControllersRadius>("Radius")),
            ("deliverDialog", Dialog("What a recipe!")), ("notCompletedBuildUFODialog", Dialog("Build the UFO first")));
        Engine.Step(2);
        DynamicObject container = Spawn<DynamicObject>(containerPrefab, new Vector3(3f, 0f, 0f));
        // The spawned container gets a package with the same liquid, ore and vegetable as the
        // recipe.
        container.GetComponent<MountainBaseScienceSmallContainer>().SetSciencePackage(new SciencePackage { scienceLiquid = ScienceLiquid.Purple,
            scienceOre = ScienceOre.Gold, scienceVegitable = ScienceVegitable.Tomato });

        Engine.BeginContact(container.GetComponent<Collider>(), hatch.GetComponent<Collider>());
        Engine.Step(2);
        // Touching the hatch shows the deliver line when the UFO is built and the build first line
        // when it is not.
        Assert.Equal(said, ShownLine);
        Continue();
        Engine.Step(10);

        Assert.Equal(ufoBuilt, manager.IsMissionCompleted(new Guid(MissionA)));
        // The container is destroyed only when the recipe is taken; otherwise it stays in the
        // world.
        Assert.Equal(!ufoBuilt, (bool)container);
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- the Jelly Man's basement

    static MissionJellyManBasementData JellyCarBuilt() => new MissionJellyManBasementData { bUnlockedBasement = true, bBasementIntro = true, bPlacedAllWheels = true,
        bPlacedWheelsDialogPlayed = true, bEngineRoomIntro = true, bHasPlacedEngine = true, jellysDeliveredCount = 5, bJellysDeliveredDialog = true,
        jellysDeliveredInConveyor = 5, bPostJellyDeliveredInConveyorComplete = true, bIsJellyCarBuilt = true };

    [Theory]
    [InlineData(0, "Find my wheels")]
    [InlineData(1, "Bring me jellies")]
    [InlineData(2, "Find the steering wheel")]
    [InlineData(3, "Thank you")]
    public void JellyManTalksAboutTheFirstStepOfHisBasementStillToDo(int stage, string expected)
    {
        Host();
        // Stages: 0 has only the basement unlocked and introduced; 1 adds wheels and engine placed
        // and 4 jellies delivered; 2 has the car built and everything before it; 3 has stage 0's
        // data but the mission completed in the save.
        MissionJellyManBasementData data = stage == 2 ? JellyCarBuilt() : new MissionJellyManBasementData { bUnlockedBasement = true, bBasementIntro = true };
        if (stage == 1)
        {
            data.bPlacedAllWheels = data.bEngineRoomIntro = data.bHasPlacedEngine = true;
            // Four delivered jellies, so the jelly step is the first still to do and the jellies
            // line is expected.
            data.jellysDeliveredCount = 4;
        }
        Saved(MissionA, data);
        if (stage == 3)
            SaveGameManager.Instance.GetSaveMissionData().Complete(new Guid(MissionA));
        Missions(MissionPrefab<WorldMissionWobblyIslandJellyManBasement>(MissionA, null));
        JellyManBasementJellyManMissionDialogActionInteract jellyMan = Add<JellyManBasementJellyManMissionDialogActionInteract>("JellyMan", ("missionGUIDStr", MissionA),
            ("findingWheelsDialog", Dialog("Find my wheels")), ("engineTestDialog", Dialog("Test the engine")), ("collectingJellyDialog", Dialog("Bring me jellies")),
            ("jelliesIntoConveyorDialog", Dialog("Into the conveyor")), ("preBuiltJellyCarDialog", Dialog("Build the car")),
            ("steeringWheelFindingDialog", Dialog("Find the steering wheel")), ("completedDialog", Dialog("Thank you")));
        Assert.True(jellyMan.IsAvaliableToEnter(player));

        jellyMan.RequestEnter(player);
        // Seventy frames after the request, the line for the first unfinished step is on the box.
        Engine.Step(70);

        Assert.Equal(expected, ShownLine);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void JelliesDroppedDownTheHouseChuteCountToFiveAndTheLastBringsJellyMansThanks()
    {
        Host();
        Character(new Vector3(0f, 0f, 3f));
        // Three jellies already delivered, so two more reach the five the last jelly dialog counts
        // to.
        Saved(MissionA, new MissionJellyManBasementData { bUnlockedBasement = true, bBasementIntro = true, bPlacedAllWheels = true, bEngineRoomIntro = true,
            bHasPlacedEngine = true, jellysDeliveredCount = 3 });
        Missions(MissionPrefab<WorldMissionWobblyIslandJellyManBasement>(MissionA, null));
        WorldMissionWobblyIslandJellyManBasement mission = Active<WorldMissionWobblyIslandJellyManBasement>(MissionA);
        DynamicObject jellyPrefab = NetPrefab("Jelly");
        ColliderTriggerEvent chute = Trigger("HouseChute", new Vector3(3f, 0f, 0f));
        GameObject marker = new GameObject("ChuteMarker");
        marker.SetActive(false);
        Networked<JellyManBasementMissionJellyDeposit>("JellyDeposit", ("triggerEvent", chute), ("jellyPrefab", jellyPrefab),
            ("controllersRadius", Add<PlayerControllersRadius>("Radius")), ("jellyBasementGUIDStr", MissionA), ("lastJellyDialog", Dialog("That's all five!")),
            ("depositRendererGameObject", marker));
        Engine.Step(2);
        // The chute marker is shown while jellies are still wanted.
        Assert.True(marker.activeSelf);

        DynamicObject fourth = Spawn<DynamicObject>(jellyPrefab, new Vector3(3f, 0f, 0f));
        // The fourth jelly touches the chute twice; had both contacts counted, 3 + 2 = 5 would
        // finish the deliveries, but the check after shows they did not, so one jelly counts once.
        Engine.BeginContact(fourth.GetComponent<Collider>(), chute.GetComponent<Collider>());
        Engine.BeginContact(fourth.GetComponent<Collider>(), chute.GetComponent<Collider>());
        Engine.Step(2);
        // The delivered jelly is deactivated, not destroyed.
        Assert.False(fourth.gameObject.activeSelf);
        Assert.False(mission.HasDeliveredJellys());
        Assert.Null(ShownLine);
        DynamicObject fifth = Spawn<DynamicObject>(jellyPrefab, new Vector3(3f, 0f, 0f));
        Engine.BeginContact(fifth.GetComponent<Collider>(), chute.GetComponent<Collider>());
        Engine.Step(2);

        // The fifth jelly brings the count to five: deliveries are done, the marker is hidden and
        // the last jelly line shows.
        Assert.True(mission.HasDeliveredJellys());
        Assert.False(marker.activeSelf);
        Assert.Equal("That's all five!", ShownLine);
        Assert.False(fifth.gameObject.activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SteeringWheelPutInTheJellyCarEndsTheBasementMissionAfterTheCarsCutscene()
    {
        Host();
        Character(new Vector3(0f, 0f, 3f));
        // The car is built, so only the steering wheel is left.
        Saved(MissionA, JellyCarBuilt());
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandJellyManBasement>(MissionA, null, ("jellyCarCutscene", CutscenePages(1))));
        DynamicObject wheelPrefab = NetPrefab("SteeringWheel");
        ColliderTriggerEvent dashboard = Trigger("Dashboard", new Vector3(4f, 0f, 0f));
        GameObject fitted = new GameObject("FittedSteeringWheel");
        GameObject marker = new GameObject("DepositMarker");
        // The jelly car listens to the dashboard trigger, shows the fitted wheel object once a
        // wheel is placed, and plays the one page cutscene and its dialog.
        Networked<JellyManBasementMissionSteeringWheel>("JellyCar", ("jellyManBasementMissionGuidStr", MissionA), ("triggerEvent", dashboard),
            ("cutsceneRadius", Add<PlayerControllersRadius>("CutsceneRadius")), ("steeringWheelPrefab", wheelPrefab), ("steerWheelGameObject", fitted),
            ("completedDialog", Dialog("She drives!")), ("characterTrigger", Volume<WobblyPlayerCharacterTrigger>("Garage", new Vector3(0f, 0f, 50f))),
            ("depositRenderer", marker));
        Engine.Step(2);
        // Before the wheel is placed the fitted wheel is hidden and the deposit marker shown.
        Assert.False(fitted.activeSelf);
        Assert.True(marker.activeSelf);
        DynamicObject wheel = Spawn<DynamicObject>(wheelPrefab, new Vector3(4f, 0f, 0f));

        Engine.BeginContact(wheel.GetComponent<Collider>(), dashboard.GetComponent<Collider>());
        Engine.Step(2);
        // Within two frames of the contact, the fitted wheel shows, the marker hides and the
        // cutscene starts.
        Assert.True(fitted.activeSelf);
        Assert.False(marker.activeSelf);
        Assert.True(manager.IsPlayingCutscene(player));
        ReadPages(1);
        // The dialog follows the pages.
        Assert.Equal("She drives!", ShownLine);
        Continue();
        Engine.Step(70);

        // A destroyed Unity object converts to false, so the spawned wheel is gone once the
        // cutscene ends.
        Assert.False(wheel); // the server, told along with the others, took the placed wheel away
        Assert.True(manager.IsMissionCompleted(new Guid(MissionA)));
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PlatformRoomShowsTheWaitingSteeringWheelToThePlayerWalkingInOnce()
    {
        const string WheelGuid = "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f04";
        Host();
        Character(new Vector3(0f, 0f, 1f));
        Saved(MissionA, JellyCarBuilt());
        WorldMissionManager manager = Missions(MissionPrefab<WorldMissionWobblyIslandJellyManBasement>(MissionA, null));
        Transform platform = new GameObject("Platform").transform;
        platform.position = new Vector3(20f, 0f, 0f);
        // The scene's steering wheel, found by the local WheelGuid, sits one unit from the
        // platform transform.
        WithGuid<MeshRenderer>("SteeringWheel", WheelGuid).transform.position = new Vector3(21f, 0f, 0f);
        CameraFocusTransition wheelCamera = new GameObject("WheelCamera").AddComponent<CameraFocusTransition>();
        WobblyPlayerCharacterTrigger room = Volume<WobblyPlayerCharacterTrigger>("PlatformRoom", Vector3.zero);
        // The platform cutscene moves the camera to the wheel camera for players entering the
        // room.
        Add<JellyManBasementMissionSteeringWheelPlatformCutscene>("PlatformCutscene", ("cutsceneRadius", Add<PlayerControllersRadius>("CutsceneRadius")),
            ("characterTrigger", room), ("wheelCamera", wheelCamera), ("wheelGUIDStr", WheelGuid), ("wheelSupposeTransform", platform));
        Engine.Step(2);
        Collider body = player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>();

        Engine.BeginContact(body, room.GetComponent<Collider>());
        Engine.Step(2);
        Assert.True(manager.IsPlayingCutscene(player));
        Assert.Same(wheelCamera, player.GetCurrentCameraFocus());
        // The cutscene ends on its own within 250 frames.
        Engine.Step(250);
        Assert.False(manager.IsPlayingCutscene(player));

        // Leaving and entering the room again starts no second cutscene, so it plays once.
        Engine.EndContact(body, room.GetComponent<Collider>());
        Engine.BeginContact(body, room.GetComponent<Collider>());
        Engine.Step(2);
        Assert.False(manager.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- NPC speech bubbles

    /// <summary>An NPC (a network behaviour) with its speech bubble (a canvas with the text), as the NPC prefab holds it.</summary>
    static PlayerNPCDialog Npc(string name)
    {
        // Built inactive so each part is in place before anything wakes: the network object, the
        // bubble with its canvas and text, then the speech component on the root.
        GameObject npc = new GameObject(name);
        npc.SetActive(false);
        npc.AddComponent<StaticObject>();
        GameObject bubble = new GameObject("SpeechBubble");
        bubble.transform.SetParent(npc.transform);
        GameObject canvas = new GameObject("Canvas");
        canvas.transform.SetParent(bubble.transform);
        canvas.AddComponent<Canvas>();
        NPCDialog dialog = bubble.AddComponent<NPCDialog>();
        Set(dialog, "speechBubbleTransform", canvas.transform);
        Set(dialog, "bubbleText", canvas.AddComponent<TMPro.TextMeshProUGUI>());
        PlayerNPCDialog speech = npc.AddComponent<PlayerNPCDialog>();
        npc.SetActive(true);
        return speech;
    }

    /// <summary>The lines the NPC's bubble (the first player's copy) shows from now on.</summary>
    static List<string> Said(PlayerNPCDialog npc)
    {
        // Collects the text of each bubble shown after the call; lines shown before it are not
        // recorded.
        List<string> said = new List<string>();
        npc.GetComponentInChildren<NPCDialog>().onShowBubble += (line, type) => said.Add(line.text);
        return said;
    }

    /// <summary>
    /// One NPC line per string, text only, in order.
    /// </summary>
    static NPCDialogLineData[] Lines(params string[] lines) => lines.Select(x => new NPCDialogLineData { text = x }).ToArray();

    /// <summary>
    /// Wraps the lines in a dialog asset, as the NPC triggers take them.
    /// </summary>
    static NPCDialogScriptableObject NpcLines(params string[] lines)
    {
        NPCDialogScriptableObject dialog = ScriptableObject.CreateInstance<NPCDialogScriptableObject>();
        Set(dialog, "dialogLines", Lines(lines));
        return dialog;
    }

    [Fact]
    public void NpcInterruptedMidLineSaysTheInterruptionThenRepeatsTheLineItWasSaying()
    {
        // Runs with no host or character: the NPC's bubble alone is exercised.
        PlayerNPCDialog npc = Npc("Shopkeeper");
        List<string> said = Said(npc);
        bool finished = false;
        npc.GetComponentInChildren<NPCDialog>().onDialogFinished += () => finished = true;

        // Sixty frames into "Welcome" the interrupt arrives, before the second line.
        npc.PlayDialog(Lines("Welcome", "Have a look around"));
        Engine.Step(60);
        npc.PlayDialog(Lines("Hey, put that down!"), NPCDialogType.Interrupt);
        Engine.Step(60);
        // The interrupt shows straight away, and the NPC still counts as playing.
        Assert.Equal(new[] { "Welcome", "Hey, put that down!" }, said);
        Assert.True(npc.IsPlayingDialog());
        Engine.Step(1200);

        // After the interrupt, the interrupted dialog plays again from the line it was on,
        // "Welcome", and then to its end, raising onDialogFinished.
        Assert.Equal(new[] { "Welcome", "Hey, put that down!", "Welcome", "Have a look around" }, said);
        Assert.False(npc.IsPlayingDialog());
        Assert.True(finished);
    }

    [Fact]
    public void NpcSpeaksWhenThePlayerWalksIntoItsTriggerOnlyOnceTheServerHasSetItsPredicate()
    {
        Host();
        Character(new Vector3(0f, 0f, 1f));
        PlayerNPCDialog npc = Npc("Guard");
        List<string> said = Said(npc);
        // A networked predicate the trigger checks before speaking; it starts false.
        SetPredicateComponent gateOpen = Networked<SetPredicateComponent>("GateOpen");
        ColliderTriggerEvent area = Trigger("GuardArea", Vector3.zero);
        area.transform.SetParent(npc.transform);
        PlayerNPCDialogTrigger trigger = area.gameObject.AddComponent<PlayerNPCDialogTrigger>();
        Set(trigger, "dialogData", NpcLines("You may pass"));
        Set(trigger, "triggerEvent", area);
        // A layer mask of -1 has every bit set, so the trigger reacts to the character's body on
        // any layer.
        Set(trigger, "collisionMask", (LayerMask)(-1));
        Set(trigger, "predicate", gateOpen);
        Engine.Step(2);
        Collider body = player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>();

        // Walking in while the predicate is false says nothing.
        Engine.BeginContact(body, area.GetComponent<Collider>());
        Engine.Step(30);
        Assert.Empty(said);
        Engine.EndContact(body, area.GetComponent<Collider>());

        // The predicate is set true, and after sixty frames a new entry says the line.
        gateOpen.SetTrue(true);
        Engine.Step(60);
        Engine.BeginContact(body, area.GetComponent<Collider>());
        Engine.Step(30);

        Assert.Equal(new[] { "You may pass" }, said);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SequentialNpcTriggerSaysItsNextLineEachVisitAndStartsOverAfterTheLast()
    {
        Host();
        Character(new Vector3(0f, 0f, 1f));
        PlayerNPCDialog npc = Npc("Parrot");
        List<string> said = Said(npc);
        ColliderTriggerEvent area = Trigger("Perch", Vector3.zero);
        area.transform.SetParent(npc.transform);
        PlayerNPCDialogTriggerSequential trigger = area.gameObject.AddComponent<PlayerNPCDialogTriggerSequential>();
        // Two dialogs, one said per visit in turn.
        Set(trigger, "dialogData", new[] { NpcLines("Hello"), NpcLines("Pretty bird") });
        Set(trigger, "triggerEvent", area);
        Set(trigger, "collisionMask", (LayerMask)(-1));
        Engine.Step(2);
        Collider body = player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>();

        // Each visit enters and leaves at once, then 400 frames pass; the third visit, with both
        // dialogs used, starts again from the first.
        for (int visit = 0; visit < 3; visit++)
        {
            Engine.BeginContact(body, area.GetComponent<Collider>());
            Engine.EndContact(body, area.GetComponent<Collider>());
            Engine.Step(400);
        }

        Assert.Equal(new[] { "Hello", "Pretty bird", "Hello" }, said);
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(0, "Do the tutorial first")]
    [InlineData(1, "Nice work on the tutorial")]
    [InlineData(2, "How are my wheels coming?")]
    [InlineData(3, "My car runs beautifully")]
    public void JellyManCallsOutToPassersByAccordingToHowFarTheirStoryHasGot(int stage, string expected)
    {
        Host();
        Character(new Vector3(0f, 0f, 1f));
        // Stage 1 and up completes mission B, the tutorial; stage 2 adds saved basement progress;
        // stage 3 completes the basement mission as well.
        if (stage >= 1)
            SaveGameManager.Instance.GetSaveMissionData().Complete(new Guid(MissionB));
        if (stage == 2)
            Saved(MissionA, new MissionJellyManBasementData { bUnlockedBasement = true, bBasementIntro = true });
        if (stage == 3)
            SaveGameManager.Instance.GetSaveMissionData().Complete(new Guid(MissionA));
        // The tutorial and basement missions both exist, so the caller can read their states.
        Missions(MissionPrefab<WorldMissionWobblyIslandUFOEgg>(MissionB, null), MissionPrefab<WorldMissionWobblyIslandJellyManBasement>(MissionA, null));
        PlayerNPCDialog npc = Npc("JellyMan");
        List<string> said = Said(npc);
        ColliderTriggerEvent area = Trigger("JellyManYard", Vector3.zero);
        area.transform.SetParent(npc.transform);
        JellyManNPCDialog calls = area.gameObject.AddComponent<JellyManNPCDialog>();
        Set(calls, "triggerEvent", area);
        Set(calls, "collisionMask", (LayerMask)(-1));
        Set(calls, "tutorialMission", MissionB);
        Set(calls, "basementMission", MissionA);
        Set(calls, "beforeTutorialDialog", NpcLines("Do the tutorial first"));
        Set(calls, "afterTutorialDialog", NpcLines("Nice work on the tutorial"));
        Set(calls, "activeMissionDialog", NpcLines("How are my wheels coming?"));
        Set(calls, "afterMissionDialog", NpcLines("My car runs beautifully"));
        Engine.Step(2);

        Engine.BeginContact(player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>(), area.GetComponent<Collider>());
        Engine.Step(2);

        // Only the one line matching the stage is said on entering.
        Assert.Equal(new[] { expected }, said);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void GrabbedNpcProtestsWhileHeldAndSaysSoWhenLetGo()
    {
        Host();
        PlayerCharacter character = Character(new Vector3(0f, 0f, 1f));
        // Built inactive: the NPC controller, a bubble with its canvas, then the speech and
        // grabbed components.
        GameObject go = new GameObject("Villager");
        go.SetActive(false);
        go.AddComponent<PlayerNPCController>();
        GameObject bubble = new GameObject("SpeechBubble");
        bubble.transform.SetParent(go.transform);
        new GameObject("Canvas").AddComponent<Canvas>().transform.SetParent(bubble.transform);
        Set(bubble.AddComponent<NPCDialog>(), "speechBubbleTransform", bubble.transform.GetChild(0));
        PlayerNPCDialog npc = go.AddComponent<PlayerNPCDialog>();
        PlayerNPCDialogGrabbed grabbed = go.AddComponent<PlayerNPCDialogGrabbed>();
        // Two grabbed lines and one let go line; one grab shows only the first grabbed line.
        Set(grabbed, "grabbedDialogData", new[] { NpcLines("Put me down!"), NpcLines("Two of you?!") });
        Set(grabbed, "ungrabbedDialogData", new[] { NpcLines("Thank you") });
        go.SetActive(true);
        Engine.Step(2);
        // Lines are recorded only from here, after the NPC has woken and two frames passed.
        List<string> said = Said(npc);
        // Every bubble shown here is expected to be an interrupt, not a normal line.
        npc.GetComponentInChildren<NPCDialog>().onShowBubble += (line, type) => Assert.Equal(NPCDialogType.Interrupt, type);

        grabbed.OnPlayerArmGrab(character, null);
        Engine.Step(30);
        grabbed.OnPlayerArmRelease(character, null);
        Engine.Step(60);

        // Held for thirty frames, then released: the protest and then the thanks.
        Assert.Equal(new[] { "Put me down!", "Thank you" }, said);
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- the telephone box

    /// <summary>A car prefab (a road vehicle with a driver's seat) known by its guid, registered as a network prefab.</summary>
    static PlayerVehicle CarPrefab(string guid)
    {
        // The car sits under an inactive holder, so it stays inactive while its parts are added
        // and it is registered.
        GameObject holder = new GameObject("Car prefab");
        holder.SetActive(false);
        GameObject go = new GameObject("Car");
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<Rigidbody>();
        PlayerVehicle car = go.AddComponent<PlayerVehicleRoad>();
        // The movement gets an empty axle list.
        Set(go.AddComponent<PlayerVehicleRoadMovement>(), "axleInfos", new List<AxleInfo>());
        go.AddComponent<PlayerVehicleRoadInput>();
        Seat(go);
        Set(go.GetComponent<GUIDComponent>(), "guidString", guid);
        // The car is registered by its asset id, both as a resource and with the network manager,
        // so ordering can spawn it.
        Engine.AddResource(car.GetAssetIdRaw(), go);
        HawkNetworking.HawkNetworkManager.DefaultInstance.RegisterPrefabs(new[] { new UnityEngine.AddressableAssets.AssetReference(car.GetAssetIdRaw()) });
        return car;
    }

    [Fact]
    public void PhoneBoxShowsTheUnlockedVehiclesInTurnAndOrdersTheOneOnShow()
    {
        Host();
        Character(Vector3.zero);
        PlayerVehicle[] cars = new[] { "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f11", "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f12", "5d1e7a20-3c4b-4f6a-8e9d-0a1b2c3d4f13" }
            .Select(CarPrefab).ToArray();
        // Cars 0 and 2 are unlocked and car 1 is not.
        player.GetPlayerControllerUnlocker().UnlockVehicle(cars[0]);
        player.GetPlayerControllerUnlocker().UnlockVehicle(cars[2]);
        VehiclesScriptableObject vehicles = ScriptableObject.CreateInstance<VehiclesScriptableObject>();
        Set(vehicles, "vehiclePrefabs", cars);
        // The display prefab holds a pivot for the shown car and a camera focus for the player's
        // view.
        GameObject screen = new GameObject("VehicleDisplay");
        screen.SetActive(false);
        screen.AddComponent<PlayerVisibilityRenderer>();
        TelephoneBoxVehicleDisplay displayPrefab = screen.AddComponent<TelephoneBoxVehicleDisplay>();
        Transform pivot = new GameObject("Pivot").transform;
        pivot.SetParent(screen.transform, false);
        Set(displayPrefab, "vehiclePivot", pivot);
        Set(displayPrefab, "cameraFocus", new GameObject("DisplayCamera").AddComponent<CameraFocusTransition>());
        Engine.AddResource("VehicleDisplay", screen);
        screen.SetActive(true);
        GameObject box = new GameObject("TelephoneBox");
        box.SetActive(false);
        Seat(box);
        TelephoneBox phone = box.AddComponent<TelephoneBox>();
        Transform spawn = new GameObject("Spawn").transform;
        spawn.position = new Vector3(10f, 0f, 0f);
        Set(phone, "vehicleSpawnTransform", spawn);
        Set(phone, "avaliableVehiclesData", vehicles);
        Set(phone, "vehicleDisplayPrefab", displayPrefab);
        box.SetActive(true);
        Engine.Step(2);
        UIPlayerBasedGameplayTelephoneCanvas canvas = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedGameplayTelephoneCanvas>(true);
        // Reads the guid of the car inside the single display present, so the asserts check which
        // car is on show.
        Guid OnShow() => UnityEngine.Object.FindObjectOfType<TelephoneBoxVehicleDisplay>().GetComponentInChildren<PlayerVehicle>().GetGUIDComponent().GetGUID();
        void Click(string label)
        {
            // Single finds exactly one button named after the label, such as "Next Button", and
            // throws if there is none or more than one.
            canvas.GetComponentsInChildren<UnityEngine.UI.Button>().Single(x => x.name == label + " Button").onClick.Invoke();
            Engine.Step(2);
        }

        phone.GetActionEnterExitInteract().RequestEnter(player);
        Engine.Step(2);
        Assert.True(canvas.IsShowing());
        // The first unlocked car is shown on entering the box.
        Assert.Equal(cars[0].GetGUIDComponent().GetGUID(), OnShow());
        // Next from car 0 skips the locked car 1 to car 2, Next again wraps back to car 0, and
        // Previous from car 0 wraps to car 2.
        Click("Next");
        Assert.Equal(cars[2].GetGUIDComponent().GetGUID(), OnShow());
        Click("Next");
        Assert.Equal(cars[0].GetGUIDComponent().GetGUID(), OnShow());
        Click("Previous");
        Assert.Equal(cars[2].GetGUIDComponent().GetGUID(), OnShow());
        // Ordering spawns the car on show at the spawn transform as the player's personal vehicle.
        Click("Order");
        Engine.Step(2);

        PlayerVehicle ordered = player.GetPlayerControllerEmployment().GetPersonalVehicle();
        Assert.Equal(cars[2].GetGUIDComponent().GetGUID(), ordered.GetGUIDComponent().GetGUID());
        Assert.Equal(spawn.position, ordered.transform.position);
        // After the order the canvas is hidden and the display is destroyed.
        Assert.False(canvas.IsShowing());
        Assert.Null(UnityEngine.Object.FindObjectOfType<TelephoneBoxVehicleDisplay>());
        Assert.Empty(exceptions);
    }
}
