/*
 * Exercises the world's streaming, registry, prop, breakage, bomb, door and teleport behaviour by
 * building objects in code and stepping the engine frame by frame; sixty steps make one second, as
 * the nine-second sleep screen's 540 steps show. NetworkedWorld loads the world scene that World
 * and Freemode build on. World stands a spawned host character at a given position, while Freemode
 * replaces the host's controller with one spawned by a FreemodeGamemode above a floor. Most
 * objects are assembled inactive, activated once every part is in place, then given a step or two
 * to start. Contacts are injected through Engine.BeginContact and EndContact rather than arising
 * from positions, and each test ends by asserting that the shared exceptions list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// The world's objects: chunk scenes streamed around the players, special scenes, sleeping through the night, the GUID
/// registry, props grabbed, cleared, respawned and woken, things that break or blow up, doors, gates and teleports.
/// </summary>
public class WorldObjectTests : GameTest
{
    /// <summary>The freemode world's scene, loaded as a networked scene (the chunk and special scenes join it).</summary>
    static void NetworkedWorld()
    {
        // The world scene is loaded through the networking layer's scene manager, and one step
        // follows so the load is under way before prefabs are registered or players join.
        HawkSceneManager.LoadSceneAsync(new LoadUnloadSceneData("WobblyIsland"));
        Engine.Step(1);
    }

    /// <summary>
    /// The freemode world as a networked scene (the chunk scenes are added to it), the host with its character standing
    /// at the position.
    /// </summary>
    static PlayerController World(Vector3 position)
    {
        NetworkedWorld();
        // The order is scene, then prefabs, then host, then character. The position is set only
        // after two steps, once the character spawned here exists.
        Prefabs.Register();
        PlayerController player = HostPlayer(0);
        // The spawn callback is empty: the character is reached later through the controller, not
        // captured here.
        player.ServerSpawnPlayerCharacter(x => { });
        Engine.Step(2);
        // The position is set last so the character stands at the requested spot. The chunk tests
        // pick the player's chunk from it: (250, 0, 50) lies in chunk (2, 0).
        player.SetPosition(position);
        return player;
    }

    /// <summary>
    /// The host playing in the freemode world on a floor: the world's gamemode spawns the start's player controller,
    /// whose input moves the character (the menu's controller made by the host's set-up is gone).
    /// </summary>
    static PlayerController Freemode()
    {
        NetworkedWorld();
        Prefabs.Register();
        PlayerController host = HostPlayer(0);
        // Sixty steps, one second, pass before the host's own controller is destroyed. The
        // gamemode added below then spawns the controller that is returned, so callers never hold
        // the destroyed one.
        Engine.Step(60);
        Object.Destroy(host.gameObject);
        Engine.Step(1);
        // The floor box is 100 wide, 100 deep and 1 high, centred at y -0.5, so its top face lies
        // at y 0, where the spawn point sits.
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(100f, 1f, 100f);
        PlayerCharacterSpawnPoint spawnPoint = new GameObject("PlayerStartSpawnPoint").AddComponent<PlayerCharacterSpawnPoint>();
        // The gamemode gets the start spawn point and the freemode controller prefab. Thirty more
        // steps let it spawn that controller and its character before the first local controller
        // is looked up.
        Add<FreemodeGamemode>("FreemodeGamemode", ("playerStartSpawnPoint", spawnPoint), ("playerControllerPrefab", Prefabs.FreemodePlayerController));
        Engine.Step(30);
        return UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
    }

    /// <summary>
    /// Adds a WorldManager, with worldSizeExtent 10 placed ahead of the caller's fields. With that
    /// extent, chunk coordinates run from -10 to 9 on each axis. The corner case of the chunk
    /// theory checks this: a player at (950, -950) is in chunk (9, -10), so only chunks 7 to 9 and
    /// -10 to -8 load.
    /// </summary>
    static WorldManager Streaming(params (string field, object value)[] fields) =>
        Add<WorldManager>("WorldManager", fields.Prepend(("worldSizeExtent", 10u)).ToArray());

    /// <summary>
    /// SceneManager returns an invalid scene for a name it does not hold, and that reads here as
    /// not loaded.
    /// </summary>
    static bool Loaded(string scene) => SceneManager.GetSceneByName(scene).isLoaded;

    /// <summary>
    /// Returns the collider on the character's PlayerBody. Contact tests pass it to
    /// Engine.BeginContact and EndContact, so triggers see the player's own body.
    /// </summary>
    static Collider Body(PlayerController player) => player.GetPlayerCharacter().GetComponentInChildren<PlayerBody>().GetComponent<Collider>();

    static T Trigger<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name);
        // The object stays inactive while its parts are added, so T's Awake and OnEnable run only
        // on activation, with the StaticObject and trigger collider already present. Fields the
        // caller sets afterwards are in place before the next step.
        go.SetActive(false);
        go.AddComponent<StaticObject>();
        go.AddComponent<BoxCollider>().isTrigger = true;
        T component = go.AddComponent<T>();
        go.SetActive(true);
        return component;
    }

    [Fact]
    public void ChunkScenesLoadAroundThePlayerWithTheExtraScenesAndUnloadWithTheirObjectsOnceThePlayerIsFarAway()
    {
        // Registers chunk scene (2, 0) with a builder that puts a Lamp StaticObject in it. The
        // lamp shows that a chunk's objects gain a network object on load and are destroyed when
        // the chunk unloads.
        Engine.AddScene("Master_2,0", () => new GameObject("Lamp").AddComponent<StaticObject>());
        // Chunk indices are x and z divided by a hundred and rounded down, so 250 gives 2 and 50
        // gives 0.
        PlayerController player = World(new Vector3(250f, 0f, 50f));
        WorldManager world = Streaming(("extraScenes", new[] { "Trees" }));
        List<Vector2Int> loaded = new List<Vector2Int>(), unloaded = new List<Vector2Int>();
        // Load and unload events are recorded as coordinates, so the test can check that each
        // fired for (2, 0) as well as checking the scene state.
        world.onSceneChunkLoaded += loaded.Add;
        world.onSceneChunkUnloaded += unloaded.Add;
        Engine.Step(15); // the world looks around the players five times a second

        Assert.True(Loaded("Master_2,0"));
        Assert.Contains(new Vector2Int(2, 0), loaded);
        Assert.True(Loaded("Trees"));
        Assert.True(world.HasLoadedExtraScenes());
        StaticObject lamp = GameObject.Find("Lamp").GetComponent<StaticObject>();
        Assert.NotNull(lamp.networkObject);

        // At (-750, -750) the player's chunk is (-8, -8), since -7.5 rounds down to -8. Chunk (2,
        // 0) is then ten chunks away on x, far outside the two-chunk ring, so it unloads while the
        // extra scene stays.
        player.SetPosition(new Vector3(-750f, 0f, -750f));
        Engine.Step(15);

        Assert.False(Loaded("Master_2,0"));
        Assert.Contains(new Vector2Int(2, 0), unloaded);
        // The lamp lived in the unloaded chunk scene, so the Unity object now compares as
        // destroyed.
        Assert.False(lamp);
        Assert.True(Loaded("Master_-8,-8"));
        Assert.True(Loaded("Trees"));
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(250f, 50f, 0, 4, -2, 2)]     // two chunks each way around the player's chunk (2, 0)
    [InlineData(950f, -950f, 7, 9, -10, -8)] // the world's corner: nothing beyond its extent
    public void ChunksWithinTwoOfThePlayersChunkLoadOnEverySideButNoneOutsideTheWorld(float x, float z, int minX, int maxX, int minY, int maxY)
    {
        // The player's chunk is x and z over a hundred, rounded down. For 250 and 50 that is (2,
        // 0), so chunks 0 to 4 by -2 to 2 load, twenty-five in all. For 950 and -950 it is (9,
        // -10), and the extent of 10 leaves only a three-by-three block.
        World(new Vector3(x, 0f, z));
        WorldManager world = Streaming();
        Engine.Step(15);

        List<Vector2Int> expected = new List<Vector2Int>();
        for (int cx = minX; cx <= maxX; cx++)
            for (int cy = minY; cy <= maxY; cy++)
                expected.Add(new Vector2Int(cx, cy));
        // Both lists are sorted by x and then y before comparing, so only the set of loaded chunks
        // matters, not the order the manager loaded them in.
        Assert.Equal(expected.OrderBy(c => c.x).ThenBy(c => c.y), world.GetAllLoadedChunks().OrderBy(c => c.x).ThenBy(c => c.y));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ShutterLeftOpenClosesWhenItsChunkUnloads()
    {
        // The player starts in chunk (0, 0), so chunk (1, 0), where the shutter goes at x 150,
        // lies inside the loaded ring.
        PlayerController player = World(new Vector3(50f, 0f, 50f));
        Streaming();
        Engine.Step(15);
        GameObject go = new GameObject("GarageShutter");
        go.SetActive(false);
        go.transform.position = new Vector3(150f, 0f, 50f);
        go.AddComponent<StaticObject>();
        ShutterDoor shutter = go.AddComponent<ShutterDoor>();
        // The object stays inactive until its three parts and the CloseOnUnload state are in
        // place, so they start together.
        Set(go.AddComponent<ShutterDoorChunk>(), "chunkState", ShutterDoorChunk.ShutterDoorChunkState.CloseOnUnload);
        go.SetActive(true);
        Engine.Step(1);
        shutter.ServerSetShutterOpen(true);
        Engine.Step(60);
        // A y scale of 0 after sixty steps marks the shutter as open; a y scale of 1 marks it as
        // closed.
        Assert.Equal(0f, go.transform.localScale.y, 3);

        // From (-850, -850) the player's chunk is (-9, -9), so chunks -10 to -7 load and chunk (1,
        // 0) unloads. Ninety steps cover the five-a-second scan and the shutter's close.
        player.SetPosition(new Vector3(-850f, 0f, -850f));
        Engine.Step(90);

        Assert.False(Loaded("Master_1,0"));
        Assert.True(shutter.IsClosed());
        Assert.Equal(1f, go.transform.localScale.y, 3);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SpecialSceneLoadsWhileItsLoaderIsInTheWorld()
    {
        World(Vector3.zero);
        Streaming(("specialScenes", new[] { "Golf_Cave" }));
        // The loader names a scene that is also in the manager's special scenes list. Two steps
        // load it, and destroying the loader unloads it within two more.
        LoadSpecialScene loader = Add<LoadSpecialScene>("CaveLoader", ("sceneName", "Golf_Cave"));
        Engine.Step(2);
        Assert.True(Loaded("Golf_Cave"));

        Object.Destroy(loader.gameObject);
        Engine.Step(2);
        Assert.False(Loaded("Golf_Cave"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void OnlyARegisteredSpecialSceneLoadsAndOnlyOnce()
    {
        World(Vector3.zero);
        WorldManager world = Streaming(("specialScenes", new[] { "Golf_Cave" }));
        // Errors logged during set-up are cleared, so the assertion below sees only the error from
        // the unregistered name.
        errors.Clear();

        // LoadSpecialScene returns false for a name not in the list and for a scene already
        // requested; only the first request for Golf_Cave returns true. UnloadSpecialScene
        // likewise returns true once and then false.
        Assert.False(world.LoadSpecialScene("Nowhere"));
        Assert.True(world.LoadSpecialScene("Golf_Cave"));
        Assert.False(world.LoadSpecialScene("Golf_Cave"));
        Engine.Step(2);

        Assert.False(Loaded("Nowhere"));
        Assert.Equal(new[] { "Special scene is not registered in WorldManager: Nowhere" }, errors);
        Assert.True(world.UnloadSpecialScene("Golf_Cave"));
        Assert.False(world.UnloadSpecialScene("Golf_Cave"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SpecialSceneAreaLoadsItsScenesForThePlayersInsideAndUnloadsThemFiveSecondsAfterTheLastLeaves()
    {
        PlayerController player = World(Vector3.zero);
        Streaming(("specialScenes", new[] { "Mine_Inside" }));
        // The area is a trigger built by Trigger, and its scene list is set after activation. One
        // step runs before the body's contact begins.
        SpecialSceneArea area = Trigger<SpecialSceneArea>("MineArea");
        Set(area, "specialScenes", new[] { "Mine_Inside" });
        Engine.Step(1);
        Collider body = Body(player), zone = area.GetComponent<Collider>();

        Engine.BeginContact(body, zone);
        Engine.Step(2);
        Assert.True(Loaded("Mine_Inside"));

        Engine.EndContact(body, zone);
        // The player is out for 240 steps, four seconds, and returns before the five-second delay
        // runs out, so the scene is kept. The later exit then gets a full five seconds again.
        Engine.Step(240);
        Engine.BeginContact(body, zone); // back within the five seconds: the scenes stay
        Engine.Step(120);
        Assert.True(Loaded("Mine_Inside"));

        Engine.EndContact(body, zone);
        // 290 steps is just under five seconds and 310 just over, bracketing the 300-step delay.
        Engine.Step(290);
        Assert.True(Loaded("Mine_Inside"));
        Engine.Step(20);
        Assert.False(Loaded("Mine_Inside"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SceneIsUnloadedAfterTenSecondsWithNoPlayerInIt()
    {
        PlayerController player = World(Vector3.zero);
        WorldManager world = Streaming(("specialScenes", new[] { "Arcade" }));
        // The scene is loaded through the manager, since the unloader is only given the scene's
        // name.
        world.LoadSpecialScene("Arcade");
        UnloadSceneWhenNoPlayerAreInIt unloader = Trigger<UnloadSceneWhenNoPlayerAreInIt>("ArcadeRoom");
        Set(unloader, "sceneNames", new[] { "Arcade" });
        Engine.Step(1);
        Collider body = Body(player);

        Engine.BeginContact(body, unloader.GetComponent<Collider>());
        // Nine hundred steps, fifteen seconds, with the player inside show the scene is kept
        // however long someone stays.
        Engine.Step(900);
        Assert.True(Loaded("Arcade"));

        Engine.EndContact(body, unloader.GetComponent<Collider>());
        // 590 steps after the exit is just under ten seconds and 610 just over, so the ten-second
        // countdown starts when the player leaves.
        Engine.Step(590);
        Assert.True(Loaded("Arcade"));
        Engine.Step(20);
        Assert.False(Loaded("Arcade"));
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PlayersAllInBedSleepThroughToTheMorningUnlessOneGetsUpFirst(bool bGetsUp)
    {
        PlayerController player = Freemode();
        GameObject go = new GameObject("DayNightCycle");
        // The cycle is configured while inactive, so its Awake runs with these fields already set:
        // start time 200, speed 0 so time does not advance by itself, a material with no shader, a
        // sun transform and four empty settings.
        go.SetActive(false);
        DayNightCycle cycle = go.AddComponent<DayNightCycle>();
        Set(cycle, "startTimeOfDay", 200f);
        Set(cycle, "speed", 0f);
        Set(cycle, "skyBoxMaterialShared", new Material((Shader)null));
        Set(cycle, "lightTransform", new GameObject("Sun").transform);
        foreach (string setting in new[] { "morningSettings", "middaySettings", "eveningSettings", "midnightSettings" })
            Set(cycle, setting, new DayNightSetting());
        go.SetActive(true);
        Streaming();
        Engine.Step(1);
        PlayerCharacter character = player.GetPlayerCharacter();

        // The host is the only player, so one player in bed is everyone in bed. The enabled
        // RawImage of the sleep effect shows the sleep screen is up.
        character.SetIsInBed(true);
        Engine.Step(1);
        Assert.True(character.IsSleeping());
        Assert.True(player.GetPlayerBasedUI().GetUIEffectsCanvas().GetSleepEffect().GetComponent<UnityEngine.UI.RawImage>().enabled);
        Engine.Step(540); // the sleep screen's nine seconds
        // Getting up after the nine seconds but before the thirty further steps leaves the clock
        // at 200. Staying in bed lets sleep finish and set the time of day to 0.
        if (bGetsUp)
            character.SetIsInBed(false);
        Engine.Step(30);

        Assert.Equal(bGetsUp ? 200f : 0f, cycle.GetTimeOfDay(), 2);
        Assert.False(character.IsSleeping());
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- registry and props

    const string Lantern = "5b7e2c10-4a3d-4e6f-8b9a-0c1d2e3f4a01", Crate = "5b7e2c10-4a3d-4e6f-8b9a-0c1d2e3f4a02";

    /// <summary>A loose prop: a box with a body, grabbable.</summary>
    static GameObject PropPrefab(Action<GameObject> build = null) => RegisteredPrefab("Box", go =>
    {
        // The prefab is made through the base class's RegisteredPrefab. build, when given, adds
        // further parts after the body, collider and DynamicObject.
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        go.AddComponent<DynamicObject>();
        build?.Invoke(go);
    });

    static T Spawn<T>(GameObject prefab, Vector3 position) where T : Component
    {
        T spawned = null;
        // The spawn callback stores the spawned object's T component. One step is given for it to
        // run, and null is returned if it has not.
        NetworkPrefab.SpawnNetworkPrefab(prefab, x => spawned = x.GetComponent<T>(), position, Quaternion.identity);
        Engine.Step(1);
        return spawned;
    }

    [Fact]
    public void ObjectIsFoundByItsGuidOnceItsNetworkedPartsHaveStartedUntilItIsDestroyed()
    {
        GameObject lantern = new GameObject("Lantern");
        // The lantern is inactive while its GUID string is set, so the GUIDComponent starts with
        // that value.
        lantern.SetActive(false);
        Set(lantern.AddComponent<GUIDComponent>(), "guidString", Lantern);
        lantern.AddComponent<StaticObject>();
        lantern.SetActive(true);
        List<string> calls = new List<string>();
        // Callbacks are registered before any network exists, and the list records the order of
        // assigned and unassigned calls.
        GUIDComponentManager.Instance.AddAssignedCallback(Guid.Parse(Lantern), x => calls.Add("assigned " + x.name));
        GUIDComponentManager.Instance.AddUnassignedCallback(Guid.Parse(Lantern), x => calls.Add("unassigned " + x.name));
        // Two steps with no host leave the GUID unregistered even though the component is active.
        Engine.Step(2);
        Assert.Null(GUIDComponentManager.Instance.GetGUIDComponents(Lantern)); // no network yet

        // Once the host starts, the lantern is registered with no further step, and the lookup
        // returns that very component.
        HostPlayer(0);
        Assert.Same(lantern.GetComponent<GUIDComponent>(), GUIDComponentManager.Instance.GetFirstGUIDComponent(Guid.Parse(Lantern)));

        // One step after destruction the GUID is gone and the unassigned callback has fired, so
        // the list holds exactly one call of each kind.
        Object.Destroy(lantern);
        Engine.Step(1);
        Assert.False(GUIDComponentManager.Instance.Contains(Guid.Parse(Lantern)));
        Assert.Equal(new[] { "assigned Lantern", "unassigned Lantern" }, calls);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ObjectGivenAnotherGuidIsFoundByTheNewOneOnly()
    {
        HostPlayer(0);
        GUIDComponent guid = Add<GUIDComponent>("Key", ("guidString", Lantern));
        Engine.Step(1);
        Assert.True(GUIDComponentManager.Instance.Contains(Guid.Parse(Lantern)));

        // SetGUID re-registers at once: the old key returns nothing and the new key returns this
        // component, with no step in between.
        guid.SetGUID(Crate);

        Assert.Null(GUIDComponentManager.Instance.GetGUIDComponents(Lantern));
        Assert.Same(guid, GUIDComponentManager.Instance.GetFirstGUIDComponent(Guid.Parse(Crate)));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void GrabbedPropKnowsItsHolderAndKeepsItsThrowerAfterTheHandLetsGo()
    {
        PlayerController player = Freemode();
        RagdollHandJoint hand = player.GetPlayerCharacter().GetPlayerBody().GetRightHand();
        DynamicObject box = Spawn<DynamicObject>(PropPrefab(), hand.GetAnchorTransform().position + new Vector3(0.3f, 0f, 0f));
        // The box is put to sleep so that being awake after release shows the grab woke it.
        box.GetRigidbody().Sleep();
        Rewired.Player input = Rewired.ReInput.players.GetPlayer(0);

        // Holding grab for five steps lets the right hand take the box, 0.3 units away. The
        // grabber list then holds exactly that hand, and the first grabber is the player's
        // controller.
        input.SetButton("RightArmGrab", true);
        Engine.Step(5);
        Assert.Equal(new[] { hand }, box.GetGrabbers());
        Assert.Same(player, box.GetFirstGrabber());

        // After release no grabber remains, but the last grabber is still reported as the player.
        input.SetButton("RightArmGrab", false);
        Engine.Step(5);
        Assert.False(box.HasGrabbers());
        Assert.Same(player, box.GetLastGrabber());
        Assert.False(box.GetRigidbody().IsSleeping());
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PropLeftInAChunkThatUnloadsIsClearedUnlessAListenerKeepsIt(bool bKeep)
    {
        // The player is in chunk (0, 0), so the box spawned at x 150 lies in the loaded chunk (1,
        // 0).
        PlayerController player = World(new Vector3(50f, 0f, 50f));
        Streaming();
        Engine.Step(15);
        DynamicObject box = Spawn<DynamicObject>(PropPrefab(), new Vector3(150f, 0f, 50f));
        WorldDynamicObject world = box.GetComponent<WorldDynamicObject>();
        // The pre-destroy listener returns whether the box may go: true lets it be cleared with
        // its chunk, false keeps it alive.
        world.onPreDestory += x => !bKeep;

        player.SetPosition(new Vector3(-850f, 0f, -850f));
        Engine.Step(90);

        // IsValid turns false once no scene of that name remains, so the chunk has fully unloaded.
        Assert.False(SceneManager.GetSceneByName("Master_1,0").IsValid());
        Assert.Equal(bKeep, (bool)box);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Only a prop moved from where it was placed comes back, and the copy will come back to the first place in turn.
    /// (Where the copy itself appears depends on the asset load: Unity finishes it a frame later, when the destroyed
    /// prop is gone; the stand-in finishes it at once, so the copy takes the destroyed prop's pose.)
    /// </summary>
    [Theory]
    [InlineData(20f, 1)]
    [InlineData(3.05f, 0)]
    public void PropDestroyedAwayFromItsPlaceIsRespawnedAndTheCopyKeepsThatPlace(float x, int copies)
    {
        World(Vector3.zero);
        // The box is instantiated directly rather than spawned, so it counts as a scene object
        // placed at (3, 0, 7) and turned 90 degrees.
        GameObject placed = Object.Instantiate(PropPrefab(), new Vector3(3f, 0f, 7f), Quaternion.Euler(0f, 90f, 0f));
        placed.AddComponent<RespawnPropWhenDestroyed>(); // the scene's prop respawns, not every box
        Engine.Step(2);
        DynamicObject box = placed.GetComponent<DynamicObject>();
        Assert.True(box.IsSceneObject());

        // Moving to x 20 puts the box 17 units from its place, so a copy is made. At 3.05 it is
        // 0.05 away, which counts as not moved, and no copy appears.
        box.transform.position = new Vector3(x, 0f, 7f);
        box.networkObject.Destroy();
        Engine.Step(2);

        // Each DynamicObject left must be a copy and must remember (3, 0, 7) as its spawn
        // position, so it too would return there. With no copy, the loop checks nothing.
        DynamicObject[] left = Object.FindObjectsOfType<DynamicObject>();
        Assert.Equal(copies, left.Length);
        foreach (DynamicObject copy in left)
        {
            Assert.False(copy.GetComponent<WorldDynamicObject>().IsOrignalObject());
            Assert.Equal(new Vector3(3f, 0f, 7f), Get<Vector3>(copy.GetComponent<RespawnPropWhenDestroyed>(), "spawnPosition"));
        }
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ObjectsNearAPlayerAreWokenAndIdledOnceNoPlayerIsNear()
    {
        PlayerController player = World(Vector3.zero);
        GameObject sled = new GameObject("Sled");
        sled.SetActive(false);
        // Layer, position and parts are set while inactive, so the enabler starts with the sled 10
        // units from the player at the origin.
        sled.layer = LayerMask.NameToLayer("DynamicObject");
        sled.transform.position = new Vector3(10f, 0f, 0f);
        sled.AddComponent<StaticObject>();
        sled.AddComponent<SphereCollider>();
        DynamicObjectEnable enable = sled.AddComponent<DynamicObjectEnable>();
        sled.SetActive(true);
        List<string> calls = new List<string>();
        enable.onDynamicObjectEnabled += x => calls.Add("enabled");
        enable.onDynamicObjectDisabled += x => calls.Add("disabled");

        Engine.Step(10);
        Assert.Equal(new[] { "enabled" }, calls);

        // At 500 units no player is near, so ten steps later the sled is idled. Back at 20, ten
        // units from the sled, it is woken again, and each change fires its event exactly once.
        player.SetPosition(new Vector3(500f, 0f, 0f));
        Engine.Step(10);
        Assert.Equal(new[] { "enabled", "disabled" }, calls);

        player.SetPosition(new Vector3(20f, 0f, 0f));
        Engine.Step(10);
        Assert.Equal(new[] { "enabled", "disabled", "enabled" }, calls);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PropEnteringADestroyerIsDestroyedOverTheNetwork()
    {
        World(Vector3.zero);
        DynamicObject box = Spawn<DynamicObject>(PropPrefab(), new Vector3(0f, 5f, 0f));
        // The pebble is a plain collider with no DynamicObject. It touches the same zone to show
        // that only props are destroyed.
        Collider loose = new GameObject("Pebble").AddComponent<SphereCollider>();
        PropDestroyer destroyer = new GameObject("Lava").AddComponent<PropDestroyer>();
        BoxCollider zone = destroyer.gameObject.AddComponent<BoxCollider>();
        zone.isTrigger = true;

        // Both contacts are injected before the step, so the destroyer handles them in the same
        // frame.
        Engine.BeginContact(box.GetComponent<Collider>(), zone);
        Engine.BeginContact(loose, zone);
        Engine.Step(1);

        // After one step the box is gone, destroyed through its network object, while the pebble
        // survives.
        Assert.False(box);
        Assert.True(loose);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ShutterSwitchedOffWhileMovingFinishesWhenBackAndStillAnswersLaterCalls()
    {
        HostPlayer(0);
        GameObject go = new GameObject("GarageShutter");
        go.SetActive(false);
        go.AddComponent<StaticObject>();
        ShutterDoor shutter = go.AddComponent<ShutterDoor>();
        go.SetActive(true);
        Engine.Step(1);
        // Ten steps into opening, the shutter is still moving. Switching the object off for one
        // step and on again must not stall it, so sixty more steps finish the opening at a y scale
        // of 0.
        shutter.ServerSetShutterOpen(true);
        Engine.Step(10);
        Assert.True(shutter.IsMoving());

        go.SetActive(false);
        Engine.Step(1);
        go.SetActive(true);
        Engine.Step(60);
        Assert.False(shutter.IsMoving());
        Assert.Equal(0f, go.transform.localScale.y, 3);

        // A later close still answers after the interruption and ends at full scale.
        shutter.ServerSetShutterOpen(false);
        Engine.Step(60);
        Assert.True(shutter.IsClosed());
        Assert.Equal(1f, go.transform.localScale.y, 3);
        Assert.Empty(exceptions);
    }

    // A host's limit spawner that has spawned three props, in the order they were spawned.
    private DynamicObjectLimitSpawner StallOfThreeBalls(List<DynamicObject> balls)
    {
        // The host starts first. The stall is then built inactive with a GUIDComponent set to the
        // Crate GUID and the spawner.
        HostPlayer(0);
        GameObject prefab = PropPrefab();
        GameObject stall = new GameObject("BallStall");
        stall.SetActive(false);
        Set(stall.AddComponent<GUIDComponent>(), "guidString", Crate);
        DynamicObjectLimitSpawner spawner = stall.AddComponent<DynamicObjectLimitSpawner>();
        stall.SetActive(true);
        Engine.Step(1);
        for (int i = 0; i < 3; i++)
        {
            // Each ball is placed one unit further along x, at 0, 1 and 2, with a step after each,
            // so balls receives them in spawn order.
            spawner.ServerSpawn(prefab, balls.Add, new Vector3(i, 0f, 0f));
            Engine.Step(1);
        }
        return spawner;
    }

    [Fact]
    public void LimitSpawnerLoweredTrimsAtOnceButSparesWhatItsListenersKeep()
    {
        List<DynamicObject> balls = new List<DynamicObject>();
        DynamicObjectLimitSpawner spawner = StallOfThreeBalls(balls);
        // The listener returns false for the first ball, so only balls 1 and 2 may be trimmed.
        spawner.onShouldDestory.AddCallback(x => x != balls[0]); // the first is being held

        // Lowering the limit from three held to one destroys two. The kept first ball alone fills
        // the limit, so the spawner reports it cannot spawn.
        spawner.SetLimit(1);
        Engine.Step(121);

        Assert.True(balls[0]);
        Assert.False(balls[1]);
        Assert.False(balls[2]);
        Assert.False(spawner.IsSpawnable());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LimitSpawnerSetToTheCountItHoldsDestroysNothing()
    {
        List<DynamicObject> balls = new List<DynamicObject>();
        DynamicObjectLimitSpawner spawner = StallOfThreeBalls(balls);

        // A limit equal to the three balls held trims none, and with the limit reached the spawner
        // still cannot spawn.
        spawner.SetLimit(3);
        Engine.Step(121);

        Assert.True(balls.All(x => x));
        Assert.False(spawner.IsSpawnable());
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- things that break

    /// <summary>A one-second effect, as a prefab asset is.</summary>
    static BaseParticle ParticlePrefab(string name)
    {
        GameObject go = new GameObject(name);
        // MainModule is a struct over the particle system, so setting the duration through this
        // copy still changes the system.
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.duration = 1f;
        BaseParticle prefab = go.AddComponent<BaseParticle>();
        // The object is added to the engine's resources under its name. The returned BaseParticle
        // is the prefab itself; Played finds the instances that play.
        Engine.AddResource(name, go);
        return prefab;
    }

    /// <summary>
    /// Searches the particle manager's children, inactive ones included, for a playing instance
    /// whose name starts with the prefab's, as Unity clone names do. SingleOrDefault gives null
    /// when none plays and throws if two match.
    /// </summary>
    static BaseParticle Played(BaseParticle prefab) =>
        ParticleManager.Instance.GetComponentsInChildren<BaseParticle>(true).SingleOrDefault(x => x.name.StartsWith(prefab.name) && x.IsPlaying());

    /// <summary>A networked scene object with a collider, its parts added before it wakes.</summary>
    static GameObject Placed(string name, Vector3 position, Action<GameObject> build)
    {
        // The object is built inactive with its position and box collider set, so the parts added
        // by build wake together on activation; one step then lets them start.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        go.AddComponent<BoxCollider>();
        build(go);
        go.SetActive(true);
        Engine.Step(1);
        return go;
    }

    /// <summary>A thrown body of the given mass and velocity.</summary>
    static Collider Thrown(float mass, Vector3 velocity, Action<GameObject> build = null)
    {
        // build runs first so it can add its own Rigidbody, and mass and velocity then go on
        // whichever body exists. The object stays at the origin, since contacts come through
        // Engine.BeginContact and not from position.
        GameObject go = new GameObject("Thrown");
        build?.Invoke(go);
        Rigidbody body = go.GetComponent<Rigidbody>() ?? go.AddComponent<Rigidbody>();
        body.mass = mass;
        body.velocity = velocity;
        return go.AddComponent<SphereCollider>();
    }

    [Theory]
    [InlineData(10f, true)]
    [InlineData(9.9f, false)]
    public void StaticPropHitHardEnoughBreaksIntoItsLooseVersionThrownOnwards(float speed, bool bBreaks)
    {
        HostPlayer(0);
        GameObject loosePrefab = PropPrefab();
        GameObject lamp = Placed("Lamp", new Vector3(4f, 0f, 2f), go =>
            Set(go.AddComponent<DestructibleStaticProp>(), "dynamicVersionPrefab", loosePrefab));

        // With mass 5, speed alone decides: 10 breaks the lamp and 9.9 does not.
        Engine.BeginContact(Thrown(5f, new Vector3(speed, 0f, 0f)), lamp.GetComponent<Collider>());
        Engine.Step(1);

        // SingleOrDefault finds the loose version when the lamp broke and null otherwise, which
        // the bool cast below turns into the expected flag.
        DynamicObject loose = Object.FindObjectsOfType<DynamicObject>().SingleOrDefault();
        Assert.Equal(!bBreaks, lamp.activeSelf);
        Assert.Equal(bBreaks, (bool)loose);
        if (bBreaks)
        {
            // The loose version appears where the lamp stood and takes the hit's velocity. The
            // hidden lamp is destroyed within 120 steps.
            Assert.Equal(new Vector3(4f, 0f, 2f), loose.transform.position);
            Assert.Equal(new Vector3(speed, 0f, 0f), loose.GetRigidbody().velocity);
            Engine.Step(120);
            Assert.False(lamp);
            Engine.Step(480);
            Assert.False(loose); // the loose version vanishes ten seconds on
        }
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(13f, true)]
    [InlineData(12.9f, false)]
    public void WindowBreaksOnAHitOfThirteenAndGoesASecondLater(float speed, bool bBreaks)
    {
        HostPlayer(0);
        BaseParticle shards = ParticlePrefab("Shards");
        GameObject window = Placed("Window", new Vector3(0f, 2f, 0f), go =>
        {
            go.AddComponent<StaticObject>();
            Set(go.AddComponent<ImpactBreak>(), "particlePrefab", shards);
        });

        // A body of mass 1 at 13 breaks the window and one at 12.9 does not. On a break the window
        // is hidden at once and the shards play at its position, (0, 2, 0).
        Engine.BeginContact(Thrown(1f, new Vector3(0f, 0f, speed)), window.GetComponent<Collider>());
        Engine.Step(1);

        Assert.Equal(!bBreaks, window.activeSelf);
        // Played gives null when no shards play, so the expected position is null when the window
        // holds.
        Assert.Equal(bBreaks ? new Vector3(0f, 2f, 0f) : (Vector3?)null, Played(shards)?.transform.position);
        Engine.Step(60);
        Assert.Equal(!bBreaks, (bool)window);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BreakableBreaksWhenABodyPassesThroughIt()
    {
        HostPlayer(0);
        BaseParticle splinters = ParticlePrefab("Splinters");
        GameObject crate = Placed("Crate", new Vector3(1f, 0f, 1f), go =>
        {
            // The crate's collider is a trigger, so a body at rest passing through is enough; no
            // speed is involved.
            go.GetComponent<BoxCollider>().isTrigger = true;
            TriggerBreakable breakable = go.AddComponent<TriggerBreakable>();
            Set(breakable, "breakParticlePrefab", splinters);
            Set(breakable, "particleTransform", go.transform);
        });

        Engine.BeginContact(Thrown(1f, Vector3.zero), crate.GetComponent<Collider>());
        Engine.Step(1);

        Assert.False(crate.activeSelf);
        Assert.NotNull(Played(splinters));
        Engine.Step(60);
        Assert.False(crate);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void VaseDroppedHardShattersIntoPiecesThatKeepItsFall()
    {
        World(Vector3.zero);
        GameObject shards = PropPrefab();
        // The vase carries a DestructableDynamicObject whose shattered version is a plain prop
        // prefab.
        DynamicObject vase = Spawn<DynamicObject>(PropPrefab(go => Set(go.AddComponent<DestructableDynamicObject>(), "destructableVersionPrefab", shards)),
            new Vector3(2f, 1f, 0f));
        vase.GetRigidbody().velocity = new Vector3(0f, -9f, 0f);
        Collider floor = new GameObject("Floor").AddComponent<BoxCollider>();

        Engine.BeginContact(vase.GetComponent<Collider>(), floor);
        Assert.True(vase.gameObject.activeSelf); // a fall at nine does not break it
        // The same contact again at -10 breaks the vase.
        vase.GetRigidbody().velocity = new Vector3(0f, -10f, 0f);
        Engine.BeginContact(vase.GetComponent<Collider>(), floor);
        Engine.Step(1);

        Assert.False(vase.gameObject.activeSelf);
        // FindObjectsOfType skips the now inactive vase, so Single finds only the piece, placed
        // where the vase was and still falling at -10.
        DynamicObject piece = Object.FindObjectsOfType<DynamicObject>().Single();
        Assert.Equal(new Vector3(2f, 1f, 0f), piece.transform.position);
        Assert.Equal(new Vector3(0f, -10f, 0f), piece.GetRigidbody().velocity);
        Engine.Step(120);
        Assert.False(vase);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Places a Fence through Placed, with any named fields set before it wakes.
    /// </summary>
    static Fence FenceAt(Vector3 position, params (string field, object value)[] fields) =>
        Placed("Fence", position, go =>
        {
            Fence fence = go.AddComponent<Fence>();
            foreach ((string field, object value) in fields)
                Set(fence, field, value);
        }).GetComponent<Fence>();

    [Fact]
    public void FenceBreaksUnderAHeavyHitOrTheThirdToolHit()
    {
        HostPlayer(0);
        BaseParticle chips = ParticlePrefab("Chips");
        // Both fences share the chips effect for tool hits; one is rammed, the other chopped.
        Fence rammed = FenceAt(new Vector3(0f, 0f, 0f), ("handToolHitParticlePrefab", chips));
        Fence chopped = FenceAt(new Vector3(5f, 0f, 0f), ("handToolHitParticlePrefab", chips));
        // The axe is a body moving at 3 with a DynamicObject and a Hatchet HandTool, so its
        // contacts count as tool hits.
        Collider axe = Thrown(1f, new Vector3(3f, 0f, 0f), go =>
        {
            go.AddComponent<DynamicObject>();
            Set(go.AddComponent<HandTool>(), "toolType", HandTool.HandToolType.Hatchet);
        });
        Engine.Step(30);

        // With mass 4, 19.9 leaves the fence standing and 20 breaks it.
        Engine.BeginContact(Thrown(4f, new Vector3(19.9f, 0f, 0f)), rammed.GetComponent<Collider>());
        Assert.True(rammed.gameObject.activeSelf);
        Engine.BeginContact(Thrown(4f, new Vector3(20f, 0f, 0f)), rammed.GetComponent<Collider>());
        // Hits land at steps 0, 20, 55 and 90. The hit at 20 is ignored, so those at 55 and 90
        // count as the second and third. The fence is still up before the fourth contact and
        // breaks on it.
        for (int hit = 0; hit < 4; hit++)
        {
            Assert.True(chopped.gameObject.activeSelf);
            Engine.BeginContact(axe, chopped.GetComponent<Collider>());
            Engine.Step(hit == 0 ? 20 : 35); // the second hit comes too soon after the first to count
        }

        Assert.False(rammed.gameObject.activeSelf);
        Assert.False(chopped.gameObject.activeSelf);
        // Sixty-five steps after the last hit, both broken fences are destroyed.
        Engine.Step(30);
        Assert.False(rammed);
        Assert.False(chopped);
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- bombs

    /// <summary>An effect lasting a second (or looping) under the object.</summary>
    static T Effect<T>(GameObject parent, string name, bool bLoop = false) where T : BaseParticle
    {
        GameObject go = new GameObject(name);
        // Parenting without keeping world position places the effect at the object's origin; a
        // looping effect runs until it is stopped.
        go.transform.SetParent(parent.transform, false);
        ParticleSystem.MainModule main = go.AddComponent<ParticleSystem>().main;
        main.loop = bLoop;
        main.duration = 1f;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Builds a prop prefab with a Bomb whose fuse time is in seconds, a looping spark effect and a
    /// one-second blast effect under it.
    /// </summary>
    static GameObject BombPrefab(float fuseTime) => PropPrefab(go =>
    {
        Bomb bomb = go.AddComponent<Bomb>();
        Set(bomb, "fuseTime", fuseTime);
        Set(bomb, "fuseParticle", Effect<BaseParticle>(go, "Sparks", true));
        Set(bomb, "explosionParticle", Effect<ExplosionParticle>(go, "Blast"));
    });

    /// <summary>The right hand grabs what is beside it, then lets go.</summary>
    static void GrabAndLetGo()
    {
        // Player 0's input is driven directly: grab is held for five steps, then released for
        // five.
        Rewired.Player input = Rewired.ReInput.players.GetPlayer(0);
        input.SetButton("RightArmGrab", true);
        Engine.Step(5);
        input.SetButton("RightArmGrab", false);
        Engine.Step(5);
    }

    static Vector3 BesideTheRightHand(PlayerController player) =>
        player.GetPlayerCharacter().GetPlayerBody().GetRightHand().GetAnchorTransform().position + new Vector3(0.3f, 0f, 0f);

    [Fact]
    public void BombLetGoLightsItsFuseAndBlowsUpWhatIsAroundItWhenItBurnsDown()
    {
        PlayerController player = Freemode();
        // The bomb is spawned beside the hand, so GrabAndLetGo takes and releases it. The fence
        // and crate stand three units away on either side along z.
        Bomb bomb = Spawn<Bomb>(BombPrefab(2f), BesideTheRightHand(player));
        Fence fence = FenceAt(bomb.transform.position + new Vector3(0f, 0f, 3f));
        DynamicObject crate = Spawn<DynamicObject>(PropPrefab(), bomb.transform.position + new Vector3(0f, 0f, -3f));
        BaseParticle fuse = Get<BaseParticle>(bomb, "fuseParticle");

        // Letting go lights the fuse. With a two-second fuse, the bomb is still there 110 steps
        // later and has gone off by 120.
        GrabAndLetGo();
        Assert.True(fuse.IsPlaying());
        Engine.Step(110);
        Assert.True(bomb.gameObject.activeSelf);
        Assert.True(fence.gameObject.activeSelf);

        Vector3 blastAt = bomb.transform.position;
        Engine.Step(10);
        Assert.False(bomb.gameObject.activeSelf);
        Assert.False(fence.gameObject.activeSelf);
        Rigidbody once = new GameObject("Once").AddComponent<Rigidbody>(); // what one blast gives the crate
        once.transform.position = crate.transform.position;
        // Force 10 and radius 5 are the values the bomb's blast is expected to use. The crate,
        // three units away, must match this single push exactly, so a second push would fail the
        // check.
        new ExplodeData { position = blastAt, force = 10f, radius = 5f }.ApplyForce(once);
        Assert.Equal(once.velocity, crate.GetRigidbody().velocity);
        Engine.Step(60);
        Assert.False(bomb);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PlacedBombCaughtInABlastIsSwappedForACopyThatGoesOffAfterATenthOfTheBlastsRadiusInSeconds()
    {
        World(Vector3.zero);
        // Instantiated rather than spawned, this is a placed scene bomb at (2, 0, 2) with a
        // six-second fuse.
        GameObject placed = Object.Instantiate(BombPrefab(6f), new Vector3(2f, 0f, 2f), Quaternion.identity);
        Engine.Step(2);

        // A blast of radius 10 gives a delay of a tenth of 10, one second or sixty steps. The copy
        // is still active after 59 steps and has gone off by 61, not after the six-second fuse.
        placed.GetComponent<Bomb>().Explode(new ExplodeData { position = Vector3.zero, force = 10f, radius = 10f });
        Engine.Step(1);

        Assert.False(placed.activeSelf);
        // Single finds only the copy, since the placed bomb is inactive and FindObjectsOfType
        // skips it.
        Bomb copy = Object.FindObjectsOfType<Bomb>().Single();
        Assert.False(copy.GetComponent<WorldDynamicObject>().IsOrignalObject());
        Engine.Step(58);
        Assert.True(copy.gameObject.activeSelf);
        Engine.Step(2);
        Assert.False(copy.gameObject.activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DudFizzlesOnceWhenLetGoAndNeverAgain()
    {
        PlayerController player = Freemode();
        BombDud dud = Spawn<BombDud>(PropPrefab(go => Set(go.AddComponent<BombDud>(), "baseParticle", Effect<BaseParticle>(go, "Fizz"))),
            BesideTheRightHand(player));
        BaseParticle fizz = Get<BaseParticle>(dud, "baseParticle");

        GrabAndLetGo();
        Assert.True(fizz.IsPlaying());
        // After sixty steps the one-second fizz has ended, so its not playing after the second
        // release shows it was not started again.
        Engine.Step(60);
        GrabAndLetGo();
        Assert.False(fizz.IsPlaying());
        Assert.True(dud);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void JackhammerGrabbedOnTheServerRunsItsLoopingSoundUntilItIsLetGo()
    {
        PlayerController player = Freemode();
        // The hammer's rigidbody and a ConfigurableJoint are passed in while the prefab is built.
        JackHammer hammer = Spawn<JackHammer>(PropPrefab(go =>
        {
            JackHammer x = go.AddComponent<JackHammer>();
            Set(x, "rigidbody", go.GetComponent<Rigidbody>());
            Set(x, "configurableJoint", go.AddComponent<ConfigurableJoint>());
        }), BesideTheRightHand(player));
        Rewired.Player input = Rewired.ReInput.players.GetPlayer(0);

        input.SetButton("RightArmGrab", true);
        Engine.Step(5);
        // The FMOD event instance is valid while the hand holds the hammer and invalid after
        // release; that is how the looping sound is observed.
        Assert.True(Get<FMOD.Studio.EventInstance>(hammer, "instance").isValid());
        input.SetButton("RightArmGrab", false);
        Engine.Step(5);
        Assert.False(Get<FMOD.Studio.EventInstance>(hammer, "instance").isValid());
        Assert.Empty(exceptions);
    }

    // ---------------------------------------------------------------- doors and gates

    /// <summary>A trigger zone under the door that tells it who comes and goes.</summary>
    static ColliderTriggerEvent Sensor(GameObject door)
    {
        GameObject go = new GameObject("Sensor");
        // Parented without keeping world position, so the trigger sits at the door's origin.
        go.transform.SetParent(door.transform, false);
        go.AddComponent<BoxCollider>().isTrigger = true;
        return go.AddComponent<ColliderTriggerEvent>();
    }

    static Transform Panel(GameObject door, string name, Vector3 localPosition)
    {
        Transform panel = new GameObject(name).transform;
        panel.SetParent(door.transform, false);
        panel.localPosition = localPosition;
        return panel;
    }

    /// <summary>A networked doorway (in a house that can lock it) with a sensor, its door built by build.</summary>
    static T Doorway<T>(Action<GameObject, T, ColliderTriggerEvent> build) where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        // A StaticObject is added only when T is not itself a HawkNetworkBehaviour. Every doorway
        // gets a BuyableHouseLock, which the lock tests reach through GetComponent.
        if (!typeof(HawkNetworkBehaviour).IsAssignableFrom(typeof(T)))
            go.AddComponent<StaticObject>();
        go.AddComponent<BuyableHouseLock>();
        T door = go.AddComponent<T>();
        ColliderTriggerEvent sensor = Sensor(go);
        // build wires panels, sensor and masks while everything is inactive; two steps after
        // activation let the parts start.
        build(go, door, sensor);
        go.SetActive(true);
        Engine.Step(2);
        return door;
    }

    /// <summary>A doorway whose double door opens for players, with field set to value.</summary>
    static AutomaticDoubleDoor PlayersDoubleDoorway(string field, object value) => Doorway<AutomaticDoubleDoor>((go, x, sensor) =>
    {
        // The panels start half a unit either side of the centre on z, 1 apart. Fully open they
        // reach -2 and 2, 4 apart.
        Set(x, "leftDoor", Panel(go, "Left", new Vector3(0f, 0f, -0.5f)));
        Set(x, "rightDoor", Panel(go, "Right", new Vector3(0f, 0f, 0.5f)));
        Set(x, "detectionEvents", new[] { sensor });
        Set(x, "allowedMask", Players);
        Set(x, field, value);
    });

    static Collider Walker(string layer)
    {
        // A walker is a body of mass 60 at rest. The doors compare its layer with their allowed
        // mask.
        Collider walker = Thrown(60f, Vector3.zero);
        walker.gameObject.layer = LayerMask.NameToLayer(layer);
        return walker;
    }

    /// <summary>
    /// A mask holding only the Player layer; the int from GetMask converts to LayerMask implicitly.
    /// </summary>
    static readonly LayerMask Players = LayerMask.GetMask("Player");

    [Fact]
    public void SlidingDoorOpensForTheFirstAllowedWalkerAndClosesBehindTheLast()
    {
        HostPlayer(0);
        AutomaticSingleDoor door = Doorway<AutomaticSingleDoor>((go, x, sensor) =>
        {
            Set(x, "door", Panel(go, "Panel", Vector3.zero));
            Set(x, "detectionEvents", new[] { sensor });
            Set(x, "allowedMask", Players);
        });
        Transform panel = Get<Transform>(door, "door");
        Collider sensor = door.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();
        Collider crate = Walker("DynamicObject"), first = Walker("Player"), second = Walker("Player");

        // The crate is on the DynamicObject layer, outside the Players mask, so the panel stays at
        // zero.
        Engine.BeginContact(crate, sensor);
        Engine.Step(65); // a second's travel
        Assert.Equal(Vector3.zero, panel.localPosition);

        // Two allowed walkers enter, and after a second the panel has slid to z 1.5. It stays open
        // while the second walker remains and closes only once both have left.
        Engine.BeginContact(first, sensor);
        Engine.BeginContact(second, sensor);
        Engine.Step(65); // a second's travel
        Assert.True(door.IsOpen());
        Assert.Equal(new Vector3(0f, 0f, 1.5f), panel.localPosition);

        Engine.EndContact(first, sensor);
        Engine.Step(65); // a second's travel
        Assert.True(door.IsOpen());
        Engine.EndContact(second, sensor);
        Engine.Step(65); // a second's travel
        Assert.False(door.IsOpen());
        Assert.Equal(Vector3.zero, panel.localPosition);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LockedHouseShutsItsDoorOnAWalkerInsideAndOpensItAgainWhenUnlocked()
    {
        HostPlayer(0);
        AutomaticSingleDoor door = Doorway<AutomaticSingleDoor>((go, x, sensor) =>
        {
            Set(x, "door", Panel(go, "Panel", Vector3.zero));
            Set(x, "detectionEvents", new[] { sensor });
            Set(x, "allowedMask", Players);
        });
        BuyableHouseLock houseLock = door.GetComponent<BuyableHouseLock>();
        // A player is inside before the lock, so shutting on lock is tested with the sensor still
        // occupied.
        Engine.BeginContact(Walker("Player"), door.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>());
        Engine.Step(65);

        houseLock.SetLocked(true);
        Engine.Step(65);
        Assert.False(door.IsOpen());
        Assert.Equal(Vector3.zero, Get<Transform>(door, "door").localPosition);
        // Set(true) while locked is refused; unlocking with the player still inside opens the door
        // again.
        door.Set(true);
        Assert.False(door.IsOpen());

        houseLock.SetLocked(false);
        Engine.Step(65);
        Assert.True(door.IsOpen());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DoorForTheDressedUpStaysShutForAPlayerWithoutTheClothesButNotForACrate()
    {
        PlayerController player = Freemode();
        AutomaticSingleDoor door = Doorway<AutomaticSingleDoor>((go, x, sensor) =>
        {
            Set(x, "door", Panel(go, "Panel", Vector3.zero));
            Set(x, "detectionEvents", new[] { sensor });
            // All layers are allowed, so only the clothes check decides. The required clothing is
            // a fresh, empty ClothingScriptableObject.
            Set(x, "allowedMask", (LayerMask)~0);
            Set(go.AddComponent<AutomaticDoorWobblyClothesDetection>(), "requiredClothesData", ScriptableObject.CreateInstance<ClothingScriptableObject>());
        });
        Collider sensor = door.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();

        // The player's body is kept out, while a crate on the DynamicObject layer opens the door
        // within one step.
        Engine.BeginContact(Body(player), sensor);
        Engine.Step(1);
        Assert.False(door.IsOpen());

        Engine.BeginContact(Walker("DynamicObject"), sensor);
        Engine.Step(1);
        Assert.True(door.IsOpen());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DoubleDoorThatWaitsFinishesOpeningBeforeItClosesBehindAWalkerWhoTurnedBack()
    {
        HostPlayer(0);
        // With the wait flag set, the door keeps opening after the walker leaves at step 20.
        AutomaticDoubleDoor door = PlayersDoubleDoorway("bWaitTillDoorHasFinishedMoving", true);
        Transform left = Get<Transform>(door, "leftDoor"), right = Get<Transform>(door, "rightDoor");
        Collider walker = Walker("Player"), sensor = door.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();

        Engine.BeginContact(walker, sensor);
        Engine.Step(20);
        Engine.EndContact(walker, sensor);
        // The gap between the panels is sampled every step for 120 steps. A peak of 4 means they
        // reached -2 and 2 before closing back to -0.5 and 0.5.
        float widest = 0f;
        for (int frame = 0; frame < 120; frame++)
        {
            Engine.Step(1);
            widest = Mathf.Max(widest, right.localPosition.z - left.localPosition.z);
        }

        Assert.Equal(4f, widest, 3);
        Assert.False(door.IsOpen());
        Assert.Equal(new Vector3(0f, 0f, -0.5f), left.localPosition);
        Assert.Equal(new Vector3(0f, 0f, 0.5f), right.localPosition);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DoubleDoorStaysOpenForAWalkerWhoComesBackWhileItWaitsToClose()
    {
        HostPlayer(0);
        // A closeDelay of one second is sixty steps. The walker leaves and returns thirty steps
        // later, inside the delay, and 130 steps on the door is fully open.
        AutomaticDoubleDoor door = PlayersDoubleDoorway("closeDelay", 1f);
        Transform left = Get<Transform>(door, "leftDoor"), right = Get<Transform>(door, "rightDoor");
        Collider walker = Walker("Player"), sensor = door.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();

        Engine.BeginContact(walker, sensor);
        Engine.Step(65); // a second's travel
        Engine.EndContact(walker, sensor);
        Engine.Step(30);
        Engine.BeginContact(walker, sensor);
        Engine.Step(130);

        Assert.True(door.IsOpen());
        Assert.Equal(new Vector3(0f, 0f, -2f), left.localPosition);
        Assert.Equal(new Vector3(0f, 0f, 2f), right.localPosition);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void GateSlidesAlongItsRightSideForAllowedTrafficAndBack()
    {
        HostPlayer(0);
        AutomaticGate gate = Doorway<AutomaticGate>((go, x, sensor) =>
        {
            // The bars start at x 2 on a Rigidbody. openDistance 6 carries them to x 8 along +x,
            // and they return to 2 when the car leaves.
            Rigidbody bars = Panel(go, "Bars", new Vector3(2f, 0f, 0f)).gameObject.AddComponent<Rigidbody>();
            Set(x, "doorRigidbody", bars);
            Set(x, "detectionEvents", new[] { sensor });
            Set(x, "allowedMask", (LayerMask)LayerMask.GetMask("Vehicle"));
            Set(x, "openDistance", 6f);
        });
        Rigidbody bars = Get<Rigidbody>(gate, "doorRigidbody");
        Collider car = Walker("Vehicle"), sensor = gate.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();

        // The player is outside the Vehicle mask, so the bars stay put.
        Engine.BeginContact(Walker("Player"), sensor);
        Engine.Step(65);
        Assert.Equal(new Vector3(2f, 0f, 0f), bars.position);

        Engine.BeginContact(car, sensor);
        Engine.Step(65);
        Assert.Equal(new Vector3(8f, 0f, 0f), bars.position);
        Engine.EndContact(car, sensor);
        Engine.Step(65);
        Assert.Equal(new Vector3(2f, 0f, 0f), bars.position);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AnimatedDoorTellsItsAnimatorToOpenWhileSomeoneIsThereUnlessItsHouseIsLocked()
    {
        HostPlayer(0);
        AutomaticAnimatedDoor door = Doorway<AutomaticAnimatedDoor>((go, x, sensor) =>
        {
            Set(x, "animator", go.AddComponent<Animator>());
            Set(x, "detectionEvents", new[] { sensor });
            Set(x, "allowedMask", Players);
        });
        Animator animator = door.GetComponent<Animator>();
        Collider walker = Walker("Player"), sensor = door.GetComponentInChildren<ColliderTriggerEvent>().GetComponent<Collider>();

        // The animator's bIsOpen follows presence and lock with no step between. It is true with a
        // walker inside, false while locked even after Set(true), true again on unlock, and false
        // once the walker leaves.
        Engine.BeginContact(walker, sensor);
        Assert.True(animator.GetBool("bIsOpen"));
        door.GetComponent<BuyableHouseLock>().SetLocked(true);
        Assert.False(animator.GetBool("bIsOpen"));
        door.Set(true);
        Assert.False(animator.GetBool("bIsOpen"));

        door.GetComponent<BuyableHouseLock>().SetLocked(false);
        Assert.True(animator.GetBool("bIsOpen"));
        Engine.EndContact(walker, sensor);
        Assert.False(animator.GetBool("bIsOpen"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HouseDoorSwingsFreelyUntilItsHouseLocksItShut()
    {
        HostPlayer(0);
        Transform house = new GameObject("House").transform;
        // The house is turned 90 degrees, so the door's world rotation differs from its local one.
        // Locking restores the door's starting pose in world space.
        house.rotation = Quaternion.Euler(0f, 90f, 0f);
        GameObject go = new GameObject("FrontDoor");
        go.SetActive(false);
        go.transform.SetParent(house, false);
        go.transform.localRotation = Quaternion.Euler(0f, -60f, 0f); // 30 degrees in the world
        go.AddComponent<StaticObject>();
        // Spring 10 and damper 1 are the free-swinging values. Locking sets the spring to
        // infinity, and unlocking gives 10 back.
        go.AddComponent<HingeJoint>().spring = new JointSpring { spring = 10f, damper = 1f };
        Door door = go.AddComponent<Door>();
        go.SetActive(true);
        Engine.Step(2);
        HingeJoint hinge = go.GetComponent<HingeJoint>();
        Assert.False(door.GetRigidbody().isKinematic);

        // The door is swung to 100 degrees before locking, so the lock must bring it back to
        // within 0.01 degrees of 30.
        go.transform.rotation = Quaternion.Euler(0f, 100f, 0f);
        go.GetComponent<BuyableHouseLock>().SetLocked(true);

        Assert.True(door.GetRigidbody().isKinematic);
        Assert.Equal(float.PositiveInfinity, hinge.spring.spring);
        Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), go.transform.rotation) < 0.01f);

        go.GetComponent<BuyableHouseLock>().SetLocked(false);
        Assert.False(door.GetRigidbody().isKinematic);
        Assert.Equal(10f, hinge.spring.spring);
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(false, 80f, -10f)]
    [InlineData(true, -10f, 80f)]
    public void HingedDoorSteersItsSpringToTheLimitThatOpensIt(bool bMinIsOpen, float open, float closed)
    {
        // No host and no steps are used: the HingeJointDoor is driven as soon as the object is
        // active.
        GameObject go = new GameObject("Gate");
        go.SetActive(false);
        // With limits of -10 and 80 and bMinIsOpen false, open targets the max, 80, and closed the
        // min, -10. With bMinIsOpen true the two swap.
        go.AddComponent<HingeJoint>().limits = new JointLimits { min = -10f, max = 80f };
        HingeJointDoor door = go.AddComponent<HingeJointDoor>();
        Set(door, "bMinIsOpen", bMinIsOpen);
        go.SetActive(true);

        door.SetIsOpen(true);
        Assert.Equal(open, go.GetComponent<HingeJoint>().spring.targetPosition);
        // Toggling from open closes the door and moves the spring target to the other limit.
        door.Toggle();
        Assert.False(door.IsDoorOpen());
        Assert.Equal(closed, go.GetComponent<HingeJoint>().spring.targetPosition);
    }

    // ---------------------------------------------------------------- teleports

    const string CaveExit = "5b7e2c10-4a3d-4e6f-8b9a-0c1d2e3f4b01";

    /// <summary>The special scene holding the exit (found by its GUID) and the exit's spawn point.</summary>
    static void CaveScene(string scene, Vector3 spawnAt) => Engine.AddScene(scene, () =>
    {
        GameObject exit = new GameObject("CaveExit");
        // The exit is built inactive inside the scene builder, so its GUIDComponent and
        // TeleportExit start with the CaveExit GUID and spawn point already set.
        exit.SetActive(false);
        Set(exit.AddComponent<GUIDComponent>(), "guidString", CaveExit);
        PlayerCharacterSpawnPoint spawnPoint = new GameObject("CaveSpawn").AddComponent<PlayerCharacterSpawnPoint>();
        spawnPoint.transform.position = spawnAt;
        Set(exit.AddComponent<TeleportExit>(), "spawnPoint", spawnPoint);
        exit.SetActive(true);
    });

    static TeleportEnter Entrance(string scene)
    {
        GameObject go = new GameObject("CaveEntrance");
        go.SetActive(false);
        go.AddComponent<StaticObject>();
        go.AddComponent<BoxCollider>().isTrigger = true;
        TeleportEnter enter = go.AddComponent<TeleportEnter>();
        // The PlayerTriggerEvent shares the object with the trigger collider. sceneName and the
        // exit GUID string name the scene to load and the exit to use.
        Set(enter, "playerTrigger", go.AddComponent<PlayerTriggerEvent>());
        Set(enter, "sceneName", scene);
        Set(enter, "teleportExitGuidStr", CaveExit);
        go.SetActive(true);
        Engine.Step(1);
        return enter;
    }

    [Fact]
    public void EntranceLoadsTheSceneOfItsExitAndBringsThePlayerOutThere()
    {
        // The scene is registered before Freemode loads the world. Ten steps after contact, the
        // player is within one unit of (40, 40) on x and z.
        CaveScene("Golf_Cave", new Vector3(40f, 1f, 40f));
        PlayerController player = Freemode();
        Streaming(("specialScenes", new[] { "Golf_Cave" }));
        TeleportEnter entrance = Entrance("Golf_Cave");

        Engine.BeginContact(Body(player), entrance.GetComponent<Collider>());
        Engine.Step(10);

        Assert.True(Loaded("Golf_Cave"));
        Vector3 at = player.GetPlayerCharacter().GetPlayerPosition();
        Assert.True(Vector2.Distance(new Vector2(40f, 40f), new Vector2(at.x, at.z)) < 1f, at.ToString());
        Assert.Empty(exceptions);
    }

    /// <summary>A walk-in door without a screen fade, to the basement's special scene.</summary>
    TransitionDoor BasementDoor()
    {
        // The basement reuses CaveScene's exit, so the entrance finds it by the same GUID; its
        // spawn point is at (-30, 1, 12).
        CaveScene("WobblyIsland_Basement", new Vector3(-30f, 1f, 12f));
        Streaming(("specialScenes", new[] { "WobblyIsland_Basement" }));
        TeleportEnter through = Entrance("WobblyIsland_Basement");
        GameObject go = new GameObject("BasementDoor");
        go.SetActive(false);
        go.AddComponent<BoxCollider>().isTrigger = true;
        TransitionDoor door = go.AddComponent<TransitionDoor>();
        Set(door, "animator", go.AddComponent<Animator>());
        Set(door, "teleportEnter", through);
        Set(door, "bUseScreenFade", false);
        // The walk-in trigger sits on the door's own trigger collider, so a contact from the
        // player's body starts the transition.
        Set(door, "autoTrigger", go.AddComponent<WobblyPlayerCharacterTrigger>());
        go.SetActive(true);
        Engine.Step(1);
        return door;
    }

    [Fact]
    public void WalkingIntoATransitionDoorOpensItAndTakesThePlayerThroughInACutscene()
    {
        PlayerController player = Freemode();
        TransitionDoor door = BasementDoor();
        GameObject go = door.gameObject;

        // One step after contact the door is open, its animator's bOpen is set and the player is
        // in a cutscene. Ten steps later the player stands at the basement exit, the door is shut
        // and the cutscene is over.
        Engine.BeginContact(Body(player), go.GetComponent<Collider>());
        Engine.Step(1);
        Assert.True(door.IsDoorOpen());
        Assert.True(go.GetComponent<Animator>().GetBool("bOpen"));
        Assert.True(WorldMissionManager.Instance.IsPlayingCutscene(player));

        Engine.Step(10);
        Vector3 at = player.GetPlayerCharacter().GetPlayerPosition();
        Assert.True(Vector2.Distance(new Vector2(-30f, 12f), new Vector2(at.x, at.z)) < 1f, at.ToString());
        Assert.False(door.IsDoorOpen());
        Assert.False(WorldMissionManager.Instance.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void IceCaveCutsceneOnTheServerSwapsTheSnowBlockerForTheClearedWayFourSecondsLater()
    {
        HostPlayer(0);
        GameObject snow = new GameObject("Snow"), cleared = new GameObject("ClearedWay");
        cleared.SetActive(false);
        // The blocker's two triggers are built by Trigger. The snow starts active and the cleared
        // way inactive, and no one-shot effects are given.
        IceCaveSnowBlocker blocker = Add<IceCaveSnowBlocker>("SnowBlocker", ("respawnTrigger", Trigger<WobblyPlayerCharacterTrigger>("Respawn")),
            ("cutsceneTrigger", Trigger<WobblyPlayerCharacterTrigger>("Cutscene")), ("showWhenSnowBlockerInvisible", new[] { cleared }),
            ("showWhenSnowBlockerVisible", new[] { snow }), ("playOnCutsceneOneshots", new BaseParticle[0]));
        Engine.Step(2);

        blocker.ServerPlayCutscene();
        // 230 steps leave the snow up and 250 show the swap, bracketing the four-second mark at
        // 240 steps.
        Engine.Step(230);
        Assert.True(snow.activeSelf);
        Engine.Step(20);
        Assert.False(snow.activeSelf);
        Assert.True(cleared.activeSelf);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ATransitionDoorWithoutAScreenFadeEndsThePlayersCutsceneEvenWithNoFadeEffect()
    {
        PlayerController player = Freemode();
        TransitionDoor door = BasementDoor();
        // The fade circle effect is destroyed first, so the cutscene has to end without it. Eleven
        // steps after contact, the player is at the basement and the cutscene is over.
        Object.Destroy(player.GetPlayerBasedUI().GetUIEffectsCanvas().GetFadeCircleEffect());
        Engine.Step(1);

        Engine.BeginContact(Body(player), door.GetComponent<Collider>());
        Engine.Step(11);
        Vector3 at = player.GetPlayerCharacter().GetPlayerPosition();
        Assert.True(Vector2.Distance(new Vector2(-30f, 12f), new Vector2(at.x, at.z)) < 1f, at.ToString());
        Assert.False(WorldMissionManager.Instance.IsPlayingCutscene(player));
        Assert.Empty(exceptions);
    }
}
