/*
 * Runs the game's minigame and arcade code through the test engine. Each test hosts a server,
 * either directly or through HostPlayer, and builds the scene objects a level would hold; the
 * helpers set serialized fields while the object is still inactive. Time moves with Engine.Step at
 * sixty steps a second, which is how Seconds converts. Touches are faked with Engine.BeginContact
 * and EndContact between a Trigger volume and a Body. Prefabs are registered as resources so the
 * game can spawn them. Jobs start through a dispensor's StartJob and are judged by the
 * employment's money and job flag. Each test ends by checking that no exception was logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HawkNetworking;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The arcade and the minigames: arcade rounds and scores, the quiz, disco and race jobs, football, crazy golf, the
/// temple puzzles and the ancient trials.
/// </summary>
public class MinigameTests : GameTest
{
    /// <summary>
    /// Starts hosting with four player slots, for tests that need the server side of networked
    /// objects but no player; tests that call HostPlayer get hosting from it instead.
    /// </summary>
    private static void Host()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
    }

    /// <summary>A body that touches things: a collider on a moving rigidbody.</summary>
    private static Collider Body(string name, Vector3 position = default)
    {
        // The position is set before any component is added, so the rigidbody starts where the
        // test placed it.
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Rigidbody>();
        // The collider shares the rigidbody's object, which is why collider.attachedRigidbody
        // (used by the water shooter test) reaches the body it pushes.
        return go.AddComponent<SphereCollider>();
    }

    /// <summary>
    /// Adds a trigger box collider to the component's own object and returns it, so a contact can
    /// name the volume that the component listens on.
    /// </summary>
    private static Collider Trigger(Component component)
    {
        BoxCollider box = component.gameObject.AddComponent<BoxCollider>();
        box.isTrigger = true;
        return box;
    }

    /// <summary>
    /// Enter and exit are raised back to back with no step between them, so the game sees a touch
    /// that has already ended by the next frame.
    /// </summary>
    private static void Touch(Collider a, Collider b)
    {
        Engine.BeginContact(a, b);
        Engine.EndContact(a, b);
    }

    /// <summary>The player's character, spawned from the start's character prefab.</summary>
    private static PlayerCharacter Character(PlayerController player)
    {
        // Registers the start's prefabs on every call, unlike StartPrefab, which registers only
        // when the address does not load.
        Prefabs.Register();
        PlayerCharacter prefab = CharacterPrefab();
        PlayerCharacter character = null;
        // The spawned character arrives through the callback; one step lets it wake. The method
        // returns whatever the callback captured, which stays null if the spawn has not reported
        // back within that step.
        player.ServerSpawnPlayerCharacter(prefab, x => character = x, null, null, false);
        Engine.Step(1);
        return character;
    }

    /// <summary>A scene object found by its GUID (as the scene's GUIDComponent registers it).</summary>
    private static T WithGuid<T>(string name, string guid, params (string field, object value)[] fields) where T : Component
    {
        // Works like Add, but a GUIDComponent with the given guidString goes on the object ahead
        // of T. Objects that hold that GUID as a string (the wheel, beam pillars, the quiz job,
        // the trials) then reach this object through it.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(component, field, value);
        go.SetActive(true);
        return component;
    }

    /// <summary>A networked sliding door that a GUID reaches (IWobblySetBool opens and closes it).</summary>
    private static AutomaticSingleDoor SlidingDoor(string guid)
    {
        // Follows the same inactive-then-activate pattern as WithGuid, with a StaticObject beside
        // the door, so the door wakes with its GUID and serialized fields already in place.
        GameObject go = new GameObject("Door");
        go.SetActive(false);
        Set(go.AddComponent<GUIDComponent>(), "guidString", guid);
        go.AddComponent<StaticObject>();
        AutomaticSingleDoor door = go.AddComponent<AutomaticSingleDoor>();
        // The door's moving part is a separate child set into the door's "door" field; the test
        // reads open and closed through IsOpen rather than through this panel.
        Transform panel = new GameObject("Panel").transform;
        panel.SetParent(go.transform);
        Set(door, "door", panel);
        go.SetActive(true);
        // One step lets the door wake before a pillar or other GUID user looks it up.
        Engine.Step(1);
        return door;
    }

    /// <summary>A job's prefab, built by build while inactive and registered as an asset.</summary>
    private static T JobPrefab<T>(string name, Action<GameObject, T> build) where T : JobMission
    {
        // The object is registered as a resource under its own name while still inactive and only
        // then activated. build therefore fills serialized fields before anything wakes, and the
        // returned mission is what a dispensor's jobMissionPrefabs holds.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T mission = go.AddComponent<T>();
        build(go, mission);
        Engine.AddResource(name, go);
        go.SetActive(true);
        return mission;
    }

    /// <summary>
    /// A one-entry reward array, in the shape that rewardsOnComplete and a prize's reward take.
    /// </summary>
    private static RewardData[] Pay(int money) => new RewardData[] { MoneyReward(money) };

    /// <summary>
    /// Rounds up at sixty steps a second: 1.832 s is 109.92 steps, so 110 steps; 0.15 s is 9 steps;
    /// 0.9 s is 54 steps.
    /// </summary>
    private static void Seconds(float seconds) => Engine.Step(Mathf.CeilToInt(seconds * 60f));

    /// <summary>A prefab of a body (rigidbody and collider) holding T, built inactive and registered as an asset.</summary>
    private static GameObject Prefab<T>(string name) where T : Component
    {
        // A body prefab: rigidbody and sphere collider first, then T, all added while inactive. It
        // is registered by name as a resource before being activated.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<SphereCollider>();
        go.AddComponent<T>();
        Engine.AddResource(name, go);
        go.SetActive(true);
        return go;
    }

    /// <summary>A looping particle effect.</summary>
    private static BaseParticle Particle(string name)
    {
        // BaseParticle goes on the same object as its ParticleSystem; the tests read it only
        // through IsPlaying.
        GameObject go = new GameObject(name);
        go.AddComponent<ParticleSystem>();
        return go.AddComponent<BaseParticle>();
    }

    private static ColliderTriggerEvent TriggerEvent(string name)
    {
        // Both trigger events are created up front, as a scene's serialized fields would hold
        // them, so listeners such as the reveal in the falling floor test can be added. The
        // trigger collider then lets contacts reach the event.
        ColliderTriggerEvent trigger = Add<ColliderTriggerEvent>(name, ("onTriggerEnter", new ColliderTriggerUnityEvent()), ("onTriggerExit", new ColliderTriggerUnityEvent()));
        Trigger(trigger);
        return trigger;
    }

    // ---- Temple: simon says ----

    private static PuzzleTempleSymbolButton SymbolButton(char key) => Add<PuzzleTempleSymbolButton>("Button " + key, ("symbolKey", key));

    /// <summary>
    /// Builds two symbol buttons, two floor pieces and a puzzle with two sequences: a, b raises the
    /// first piece, and b, b, a raises the second. A wrong press is expected to lower every raised
    /// piece and to require the sequences to be repeated from the first, which the second half of
    /// the test does.
    /// </summary>
    [Fact]
    public void SimonSaysRaisesAFloorPieceForEachSequenceRepeatedAndLowersThemAllOnAWrongSymbol()
    {
        // Hosting comes first because every object here is created after it.
        Host();
        PuzzleTempleSymbolButton a = SymbolButton('a'), b = SymbolButton('b');
        // One foot body steps on both buttons; each Touch is a complete press and release.
        Collider aTrigger = Trigger(a), bTrigger = Trigger(b), foot = Body("Foot");
        PuzzleTempleFinalRoomFloorBit first = Add<PuzzleTempleFinalRoomFloorBit>("Floor 1"), second = Add<PuzzleTempleFinalRoomFloorBit>("Floor 2");
        PuzzleTempleSimpleSimonSays simon = Add<PuzzleTempleSimpleSimonSays>("SimonSays",
            ("buttons", new[] { a, b }),
            ("sequences", new[]
            {
                new SimonSaysSequence { sequence = new[] { 'a', 'b' }, floorBit = first },
                new SimonSaysSequence { sequence = new[] { 'b', 'b', 'a' }, floorBit = second },
            }));

        Seconds(6f); // the lights show a, b
        Touch(aTrigger, foot);
        Touch(bTrigger, foot);
        // Two steps let the puzzle judge the last press and raise or lower the floor.
        Engine.Step(2);
        Assert.True(first.IsFloorRaised());
        Assert.False(second.IsFloorRaised());

        Seconds(7.5f); // the lights show b, b, a
        Touch(bTrigger, foot);
        Touch(aTrigger, foot);
        Engine.Step(2);
        // After b then a is pressed against the second sequence, the first piece is expected to
        // drop as well, so progress is lost and not only the current sequence.
        Assert.False(first.IsFloorRaised());

        // The replay restarts from the first sequence, with the same waits as the first round: 6 s
        // for two symbols and 7.5 s for three.
        Seconds(6f);
        Touch(aTrigger, foot);
        Touch(bTrigger, foot);
        Seconds(7.5f);
        Touch(bTrigger, foot);
        Touch(bTrigger, foot);
        Touch(aTrigger, foot);
        // Three steps, one more than earlier, give time for both the second floor piece and the
        // puzzle's completion to register.
        Engine.Step(3);
        Assert.True(first.IsFloorRaised());
        Assert.True(second.IsFloorRaised());
        Assert.True(simon.IsCompleted());
        Assert.Empty(exceptions);
    }

    // ---- Football ----

    [Fact]
    public void FootballScoresOnlyTheGameBallAndEndsWhenASideReachesTheGoalLimit()
    {
        // The football setup has a goal limit of 2 (a byte, as the field takes it), two goal
        // trigger events, a scoreboard, a win particle for each side, and a registered ball prefab
        // with a kickoff point.
        Host();
        ColliderTriggerEvent leftGoal = TriggerEvent("LeftGoal"), rightGoal = TriggerEvent("RightGoal");
        FootBallScoreBoard board = Add<FootBallScoreBoard>("ScoreBoard");
        BaseParticle leftWins = Particle("LeftWins"), rightWins = Particle("RightWins");
        FootballMinigame football = Add<FootballMinigame>("Football",
            ("maxGoal", (byte)2), ("leftGoalCollider", leftGoal), ("rightGoalCollider", rightGoal), ("scoreBoard", board),
            ("leftSideWinParticle", leftWins), ("rightSideWinParticle", rightWins),
            ("footballPrefab", Prefab<DynamicObject>("Football")), ("footballSpawnpoint", new GameObject("Kickoff").transform));
        Engine.Step(1);
        // The reset is expected to spawn exactly one ball at kickoff, as the assertion after the
        // final reset shows.
        football.ResetMinigame();
        Engine.Step(1);

        // The ball is looked up again on each call by its name prefix, since the spawned copy
        // carries the prefab's name plus a suffix and a reset replaces it.
        Func<Collider> ball = () => UnityEngine.Object.FindObjectsOfType<DynamicObject>().Single(x => x.name.StartsWith("Football")).GetComponent<Collider>();
        // A stray rigidbody in the right goal must not count. These contacts are begun and never
        // ended, so the bodies stay inside the goal.
        Engine.BeginContact(rightGoal.GetComponent<Collider>(), Body("Stray prop"));
        Engine.BeginContact(rightGoal.GetComponent<Collider>(), ball());
        Engine.Step(2);
        // The ball entering the right goal adds to the right score: 0 to 1.
        Assert.Equal((0, 1), (board.GetLeftScore(), board.GetRightScore()));

        Engine.BeginContact(leftGoal.GetComponent<Collider>(), ball());
        Engine.Step(2);
        Engine.BeginContact(rightGoal.GetComponent<Collider>(), ball());
        Engine.Step(2);
        // A right score of 2 reaches maxGoal and ends the match. The test expects the left side's
        // win particle, not the right's, and the ball to be removed.
        Assert.Equal((1, 2), (board.GetLeftScore(), board.GetRightScore()));
        Assert.True(leftWins.IsPlaying());
        Assert.False(rightWins.IsPlaying());
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<DynamicObject>(), x => x.name.StartsWith("Football"));

        // A reset zeroes both scores, stops the win particle and puts one new ball on the field.
        football.ResetMinigame();
        Engine.Step(2);
        Assert.Equal((0, 0), (board.GetLeftScore(), board.GetRightScore()));
        Assert.False(leftWins.IsPlaying());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<DynamicObject>(), x => x.name.StartsWith("Football"));
        Assert.Empty(exceptions);
    }

    // ---- Crazy golf ----

    /// <summary>A golf ball lying at position: a grabbable dynamic object.</summary>
    private static GolfBall Ball(Vector3 position)
    {
        // The ball reuses Body, so it is a rigidbody with a sphere collider, with DynamicObject
        // added before GolfBall.
        Collider body = Body("GolfBall", position);
        body.gameObject.AddComponent<DynamicObject>();
        return body.gameObject.AddComponent<GolfBall>();
    }

    [Fact]
    public void GolfClubInAPlayersHandKnocksTheBallAwayFromWhereItHitsButALooseClubDoesNot()
    {
        // The ball sits 1 m along +x from the club at the origin, so any knock is expected along
        // +x.
        Host();
        GolfBall ball = Ball(new Vector3(1f, 0f, 0f));
        Collider club = Body("GolfClub");
        club.gameObject.AddComponent<DynamicObject>();
        club.gameObject.AddComponent<GolfClub>();
        // forceMultipler is the field's own spelling; the expected velocity below follows from
        // this value of 4 together with the touch.
        Set(club.GetComponent<GolfClub>(), "forceMultipler", 4f);
        Rigidbody ballBody = ball.GetComponent<Rigidbody>();
        Engine.Step(1);

        // A club that nobody holds touches the ball, and the ball stays still.
        Touch(club, ball.GetComponent<Collider>());
        Assert.Equal(Vector3.zero, ballBody.velocity);

        // The hand's object stays inactive so that its RagdollHandJoint never wakes. Putting the
        // joint in the club's grabbers list is what makes the club count as held.
        GameObject hand = new GameObject("Hand");
        hand.SetActive(false);
        club.GetComponent<DynamicObject>().GetGrabbers().Add(hand.AddComponent<RagdollHandJoint>());
        Touch(club, ball.GetComponent<Collider>());
        // The expected velocity is (2, 0, 0) divided by the ball's mass, pointing away from the
        // club; with Unity's default mass of 1 that is 2 m/s along x.
        Assert.Equal(new Vector3(2f, 0f, 0f) / ballBody.mass, ballBody.velocity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BallRolledOntoTheTeeRestsOnItForASecondThenCanBeHitAgain()
    {
        // The tee's placement point is at height 1; the ball arrives slightly off it and moving at
        // 3 m/s along x.
        Host();
        Transform spot = new GameObject("TeeSpot").transform;
        spot.position = new Vector3(0f, 1f, 0f);
        CrazyGolfTee tee = Add<CrazyGolfTee>("Tee", ("placementTransform", spot));
        GolfBall ball = Ball(new Vector3(0.3f, 1.2f, 0f));
        Rigidbody body = ball.GetComponent<Rigidbody>();
        body.velocity = new Vector3(3f, 0f, 0f);
        Engine.Step(1);

        // The tee's trigger is added at the moment of contact, and the contact is never ended, so
        // the ball stays on the tee.
        Engine.BeginContact(Trigger(tee), ball.GetComponent<Collider>());
        Engine.Step(1);
        // The ball is expected to snap 0.5 m above the placement point, to (0, 1.5, 0), with its
        // speed cleared, its body kinematic and grabbing blocked.
        Assert.Equal(new Vector3(0f, 1.5f, 0f), ball.transform.position);
        Assert.Equal(Vector3.zero, body.velocity);
        Assert.True(body.isKinematic);
        Assert.False(ball.GetComponent<GrabStat>().IsGrabable());

        // After 1.1 s, just past the one second rest, the ball is expected to be a normal
        // grabbable physics body again.
        Seconds(1.1f);
        Assert.False(body.isKinematic);
        Assert.True(ball.GetComponent<GrabStat>().IsGrabable());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TeleporterTunnelSendsTheBallToOneOfItsExitsButLetsOtherThingsThrough()
    {
        // The teleporter has a single random point, so the exit it picks is known, at (10, 0, 5).
        Host();
        Transform exit = new GameObject("Exit").transform;
        exit.position = new Vector3(10f, 0f, 5f);
        GameObject tunnel = new GameObject("Tunnel");
        tunnel.SetActive(false);
        tunnel.AddComponent<StaticObject>();
        Set(tunnel.AddComponent<CrazyGolfTeleporter>(), "randomPoints", new[] { exit });
        tunnel.SetActive(true);
        GolfBall ball = Ball(Vector3.zero);
        Collider stone = Body("Stone");
        Engine.Step(1);

        // The trigger collider is created inside this call. The next statement's
        // GetComponent<Collider> therefore finds that same box, the tunnel's only collider.
        Engine.BeginContact(Trigger(tunnel.GetComponent<CrazyGolfTeleporter>()), stone);
        // The teleport happens inside the contact call itself; no step runs before the positions
        // are checked.
        Engine.BeginContact(tunnel.GetComponent<Collider>(), ball.GetComponent<Collider>());
        Assert.Equal(exit.position, ball.transform.position);
        // The stone entered the same tunnel first and is expected to stay at the origin, because
        // only the golf ball moves.
        Assert.Equal(Vector3.zero, stone.transform.position);
        Assert.Empty(exceptions);
    }

    // ---- Temple: falling floors ----

    /// <summary>A room of floor tiles (cracked ones unstable) that all drop as falling blocks when one does.</summary>
    private static List<PuzzleFallingFloor> FallingFloorRoom(params bool[] unstable)
    {
        // All tiles share one falling block prefab. Its registered copy does not show up in the
        // scene count; only spawned blocks do, as the counts in both falling floor tests show.
        GameObject block = Prefab<PuzzleFallingFloorDynamic>("FallingBlock");
        GameObject room = new GameObject("Room");
        room.SetActive(false);
        // Tile i is unstable when unstable[i] is true, and the returned list keeps that order.
        List<PuzzleFallingFloor> tiles = unstable.Select((x, i) =>
        {
            GameObject tile = new GameObject("Tile " + i);
            tile.transform.SetParent(room.transform);
            tile.AddComponent<BoxCollider>();
            PuzzleFallingFloor floor = tile.AddComponent<PuzzleFallingFloor>();
            Set(floor, "bUnstable", x);
            Set(floor, "dynamicFallingBlock", block);
            return floor;
        }).ToList();
        // The room component is added after its tiles and set to AllFall while the room is
        // inactive, so all of them wake together when the room activates.
        Set(room.AddComponent<PuzzleRoomFallingFloor>(), "floorMode", PuzzleRoomFallingFloor.PuzzleRoomFallingFloorMode.AllFall);
        room.SetActive(true);
        Engine.Step(1);
        return tiles;
    }

    /// <summary>
    /// Counts every falling block in the scene, spawned or instantiated.
    /// </summary>
    private static int FallingBlocks() => UnityEngine.Object.FindObjectsOfType<PuzzleFallingFloorDynamic>().Length;

    [Fact]
    public void SteppingOnACrackedTileOfAnAllFallRoomDropsEveryTileButAFallingBlockSetsOffNothing()
    {
        // The room holds cracked, safe and cracked tiles, at indexes 0, 1 and 2.
        Host();
        List<PuzzleFallingFloor> tiles = FallingFloorRoom(true, false, true);

        // A body stepping on the safe tile drops nothing.
        Touch(tiles[1].GetComponent<Collider>(), Body("Player"));
        // A falling block landing on a cracked tile sets nothing off. The count of 1 after the
        // next step is this debris block alone.
        Touch(tiles[0].GetComponent<Collider>(), UnityEngine.Object.Instantiate(Prefab<PuzzleFallingFloorDynamic>("Debris")).GetComponent<Collider>());
        Engine.Step(1);
        Assert.Equal(1, FallingBlocks());

        Touch(tiles[2].GetComponent<Collider>(), Body("Player"));
        Engine.Step(1);
        // One cracked tile stepped on drops all three tiles as blocks in an AllFall room, giving
        // the debris plus 3.
        Assert.Equal(1 + 3, FallingBlocks());
        Seconds(0.6f);
        // Assert.False works on each tile because Unity objects convert to false once destroyed;
        // by 0.6 s every tile is gone.
        Assert.All(tiles, x => Assert.False(x));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RevealingThePathDropsTheCrackedTilesAndLeavesTheSafeOnesStanding()
    {
        Host();
        List<PuzzleFallingFloor> tiles = FallingFloorRoom(true, false, true);
        ColliderTriggerEvent reveal = TriggerEvent("Reveal");
        // The reveal trigger is wired to the room by hand, as a scene's event would be. The room
        // is found from a tile through its parent.
        reveal.onTriggerEnter.AddListener(tiles[0].GetComponentInParent<PuzzleRoomFallingFloor>().OnRevealTriggerEnter);
        // The reveal is entered by a real player character, not by a plain Body.
        PlayerCharacter character = Character(HostPlayer(0));

        Engine.BeginContact(reveal.GetComponent<Collider>(), character.GetComponentInChildren<Collider>());
        Seconds(0.6f);
        // Two blocks, one for each cracked tile.
        Assert.Equal(2, FallingBlocks());
        // Only the safe middle tile still exists, so the destroyed tiles convert to false.
        Assert.Equal(new[] { false, true, false }, tiles.Select(x => (bool)x));
        Assert.Empty(exceptions);
    }

    // ---- Rainbow board ----

    [Fact]
    public void RainbowBoardMessageCarriesThePaletteTheDropAndEachTilesColourToAnotherPeer()
    {
        // The test builds no scene and hosts nothing: it only round-trips the board's data. The
        // constructor's 5 and 3 match the palette index 4 and the three tile indexes used below.
        Material tile = new Material(Shader.Find("Standard"));
        RainbowBoardData sent = new RainbowBoardData(tile, 5, 3) { tileMaterialDropIndex = 2 };
        sent.tilesMaterialIndex[0] = 4;
        sent.tilesMaterialIndex[2] = 2;
        sent.sharedMaterials[4].color = Color.red;
        // The receiver is built with the same material and the same counts, so its arrays line up
        // with the sender's before Deserialize overwrites them.
        RainbowBoardData received = new RainbowBoardData(tile, 5, 3);

        received.Deserialize(sent.SerializeNonAlloc());

        // Tile 1 was never set, so it arrives as 0.
        Assert.Equal(new byte[] { 4, 0, 2 }, received.tilesMaterialIndex);
        Assert.Equal(Color.red, received.sharedMaterials[4].color);
        Assert.Equal(2, received.tileMaterialDropIndex);
    }

    // ---- Temple: coin machine ----

    [Fact]
    public void CoinMachineShowsItsCodeOnTheDisplaysAndTheMatchingCoinsInTheSlotsStopTheWaterfall()
    {
        // The setup has three symbols, each matched with a coin network prefab, plus two hidden
        // displays, two slot triggers with coin doors, and a waterfall animator.
        Host();
        Mesh[] symbols = { new Mesh(), new Mesh(), new Mesh() };
        GameObject[] coins = symbols.Select((x, i) =>
        {
            // The coin components are added after the prefab is registered and active; they still
            // end up on the object that a spawn copies.
            GameObject coin = NetworkPrefabOf<DynamicObject>("Coin " + i);
            coin.AddComponent<PuzzleCoin>();
            coin.AddComponent<Rigidbody>();
            coin.AddComponent<SphereCollider>();
            return coin;
        }).ToArray();
        PuzzleCoinMachineDisplay[] displays = Enumerable.Range(0, 2).Select(i =>
        {
            GameObject display = new GameObject("Display " + i);
            MeshRenderer renderer = display.AddComponent<MeshRenderer>();
            // The displays start hidden; the machine is expected to show them one at a time.
            renderer.enabled = false;
            return new PuzzleCoinMachineDisplay { renderer = renderer, meshFilter = display.AddComponent<MeshFilter>() };
        }).ToArray();
        ColliderTriggerEvent[] slots = { TriggerEvent("Slot 0"), TriggerEvent("Slot 1") };
        PuzzleCoinDoor[] doors = slots.Select((x, i) =>
        {
            GameObject door = new GameObject("CoinDoor " + i);
            door.SetActive(false);
            door.AddComponent<StaticObject>();
            PuzzleCoinDoor coinDoor = door.AddComponent<PuzzleCoinDoor>();
            Set(coinDoor, "colliderTriggerEvent", x);
            // Each door gets the placement child where an accepted coin is expected to be held.
            Set(coinDoor, "coinPlacementTransform", Child(door, "Placement"));
            door.SetActive(true);
            return coinDoor;
        }).ToArray();
        Animator waterfall = new GameObject("Waterfall").AddComponent<Animator>();
        Add<PuzzleCoinMachine>("CoinMachine",
            ("potentialCodes", symbols.Select((x, i) => new PuzzleCoinMachineData { displayMesh = x, puzzlePrefab = coins[i].GetComponent<DynamicObject>() }).ToArray()),
            ("inputs", doors), ("codeDisplays", displays), ("waterAnimator", waterfall));
        Engine.Step(1);

        int[] code = new int[2];
        for (int i = 0; i < 2; i++)
        {
            // The machine is expected to show display i every 30 steps (half a second) with the
            // other display hidden. The code is read back as the index of the symbol mesh shown.
            Engine.Step(30);
            Assert.True(displays[i].renderer.enabled);
            Assert.False(displays[1 - i].renderer.enabled);
            code[i] = Array.IndexOf(symbols, displays[i].meshFilter.sharedMesh);
        }
        // The two code entries are expected to be different symbols.
        Assert.NotEqual(code[0], code[1]);

        for (int i = 0; i < 2; i++)
        {
            DynamicObject coin = null;
            // The coin for each code entry is spawned through the network, and one step gives the
            // callback time to deliver it.
            NetworkPrefab.SpawnNetworkPrefab(coins[code[i]], x => coin = (DynamicObject)x);
            Engine.Step(1);
            Engine.BeginContact(slots[i].GetComponent<Collider>(), coin.GetComponent<Collider>());
            // 3.5 s later the coin is expected to be held fixed in the slot, with its body
            // kinematic.
            Seconds(3.5f);
            Assert.True(coin.GetRigidbody().isKinematic);
        }
        // With both slots filled correctly, the machine sets the waterfall animator's bHide.
        Assert.True(waterfall.GetBool("bHide"));
        Assert.Empty(exceptions);
    }

    // ---- Temple: wheel, boulders, water, beams ----

    [Fact]
    public void WheelTurnsWithItsRotatorFromWhereItStood()
    {
        // The wheel reaches its rotator by GUID and stands at 90 degrees about Y before the
        // rotator turns.
        Host();
        const string guid = "0b7d4d2e-6a0f-4c61-9f3e-2f8b1c7a5e01";
        PuzzleWheelRotator rotator = WithGuid<PuzzleWheelRotator>("Rotator", guid);
        PuzzleWheel wheel = Add<PuzzleWheel>("Wheel", ("wheelRotatorGuidStr", guid));
        Quaternion start = Quaternion.Euler(0f, 90f, 0f);
        wheel.transform.rotation = start;
        Engine.Step(2);

        Quaternion turned = Quaternion.Euler(0f, 0f, 45f);
        // The rotator's rigidbody is turned 45 degrees about Z, and three steps let the wheel
        // follow.
        rotator.GetRigidbody().rotation = turned;
        Engine.Step(3);
        // The expected rotation is the start composed with the rotator's turn, start * turned, so
        // the turn is applied on top of the wheel's own starting rotation; 0.01 degrees of slack
        // covers float error.
        Assert.True(Quaternion.Angle(start * turned, wheel.transform.rotation) < 0.01f);
        // The wheel component is expected to have switched itself off once it has moved.
        Assert.False(wheel.enabled);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BoulderTrackWaitsAtTheStartBehindTheClosedDoorAndOpenDoorsSendANewOneEveryInterval()
    {
        // The boulder track prefab is registered as a resource and activated; as in the falling
        // floor tests, only spawned tracks appear in the track count.
        Host();
        GameObject track = new GameObject("BoulderTrack");
        track.SetActive(false);
        track.AddComponent<PuzzleTempleBallTrack>();
        Engine.AddResource("BoulderTrack", track);
        track.SetActive(true);
        GameObject door = new GameObject("Door");
        // A new track is due every 4 s. The door object's active flag is the closed state, so
        // active means shut.
        PuzzleTempleBallSystem system = Add<PuzzleTempleBallSystem>("BallSystem",
            ("ballTrackPrefab", track.GetComponent<PuzzleTempleBallTrack>()), ("spawnTimeSeconds", 4f), ("doorGameObject", door));
        Func<PuzzleTempleBallTrack[]> tracks = UnityEngine.Object.FindObjectsOfType<PuzzleTempleBallTrack>;
        Engine.Step(1);

        // With the door shut, ten seconds still produce only one track.
        Seconds(10f);
        Assert.Single(tracks());
        Assert.True(door.activeSelf);
        // A track reaching the start is expected to stop its animator and wait there.
        tracks()[0].OnReachedStart();
        Assert.False(tracks()[0].GetComponent<Animator>().enabled);

        // Opening hides the door object and restarts the waiting track's animator.
        system.SetDoorOpen(true);
        Assert.False(door.activeSelf);
        Assert.True(tracks()[0].GetComponent<Animator>().enabled);
        // The interval counts only time with the door open: 3 s open, 5 s shut, then 0.9 s open
        // makes 3.9 s, still one track; 0.2 s more makes 4.1 s, and a second track appears.
        Seconds(3f);
        system.SetDoorOpen(false);
        Seconds(5f);
        system.SetDoorOpen(true);
        Seconds(0.9f);
        Assert.Single(tracks());
        Seconds(0.2f);
        Assert.Equal(2, tracks().Length);

        // Both tracks finish their run and the door is shut; two steps later one track is expected
        // to remain.
        tracks()[0].OnReachedEnd();
        tracks()[1].OnReachedEnd();
        system.SetDoorOpen(false);
        Engine.Step(2);
        Assert.Single(tracks());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WaterShooterSpraysForItsToggleTimeThenRestsAndPushesWhatIsInItsJetOnlyWhileSpraying()
    {
        // The spray starts stopped. The jet is a rigidbody trigger event; the shooter toggles
        // every 2 s with a force of 10.
        Host();
        BaseParticle spray = Particle("Spray");
        spray.GetComponent<ParticleSystem>().Stop();
        RigidbodyTriggerEvent jet = Add<RigidbodyTriggerEvent>("Jet");
        PuzzleWaterShooter shooter = Add<PuzzleWaterShooter>("WaterShooter", ("particle", spray), ("rigidbodyTrigger", jet), ("toggleSeconds", 2f), ("force", 10f));
        Collider crate = Body("Crate");
        // The crate enters the jet and never leaves, because the contact is not ended.
        Engine.BeginContact(Trigger(jet), crate);
        Rigidbody body = crate.attachedRigidbody;

        // The first 2 s are a rest: at 1.9 s there is no spray and no push.
        Seconds(1.9f);
        Assert.False(spray.IsPlaying());
        Assert.Equal(Vector3.zero, body.velocity);
        // At 2.1 s the spray is playing and the crate has been pushed along +z.
        Seconds(0.2f);
        Assert.True(spray.IsPlaying());
        Assert.True(body.velocity.z > 0f);
        // At 4.1 s the spray has stopped again.
        Seconds(2f);
        Assert.False(spray.IsPlaying());
        Vector3 pushed = body.velocity;
        // During the rest the crate's velocity is expected to stay exactly where the last push
        // left it, so nothing pushes between sprays.
        Seconds(1f);
        Assert.Equal(pushed, body.velocity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BeamReachingAPillarOpensWhatThePillarIsSetToAndClosesItWhenTheBeamLeaves()
    {
        // The pillar reaches the sliding door through its setGuid and shows the lit object only
        // while its beam end is hit.
        Host();
        const string guid = "0b7d4d2e-6a0f-4c61-9f3e-2f8b1c7a5e02";
        AutomaticSingleDoor door = SlidingDoor(guid);
        PuzzleBeamEnd end = Add<PuzzleBeamEnd>("BeamEnd", ("onBeamHitChanged", new PuzzleBeamHitChanged()));
        GameObject lit = new GameObject("Lit");
        Add<PuzzleBeamPiller>("Pillar", ("endBeam", end), ("setGuid", guid), ("showOnHit", lit));
        Engine.Step(1);
        Assert.False(lit.activeSelf);

        // The beam end's change is called directly. The pillar reacts within the call, so lit and
        // door are checked with no step between.
        end.OnBeamHitChanged(true);
        Assert.True(lit.activeSelf);
        Assert.True(door.IsOpen());
        end.OnBeamHitChanged(false);
        Assert.False(lit.activeSelf);
        Assert.False(door.IsOpen());
        Assert.Empty(exceptions);
    }

    // ---- Ancient trials ----

    [Fact]
    public void LightBeamPillarsLitInTheOrderOfTheCentrePillarOpenItsDoorAndAWrongOrderPutsThemAllOut()
    {
        // The centre pillar's stage order is SunRise, Midday, SunSet. HostPlayer hosts the server
        // here, so no separate Host call is made.
        const string mainGuid = "1c6e2f3a-7b8d-4e9f-a0b1-c2d3e4f5a601", doorGuid = "1c6e2f3a-7b8d-4e9f-a0b1-c2d3e4f5a602";
        CharacterCustomize wearer = Character(HostPlayer(0)).GetPlayerCharacterCustomize();
        Animator door = new GameObject("DoorAnimator").AddComponent<Animator>();
        WithGuid<AncientTrialBeamPillarDoor>("PillarDoor", doorGuid, ("animator", door));
        AncientTrialBeamPillarType[] order = { AncientTrialBeamPillarType.SunRise, AncientTrialBeamPillarType.Midday, AncientTrialBeamPillarType.SunSet };
        WithGuid<AncientTrialBeamPillarMain>("CentrePillar", mainGuid,
            ("stages", order.Select(x => new AncientTrialBeamPillarMainData { correctType = x, renderers = new Renderer[0] }).ToArray()),
            ("beamRenderer", new GameObject("Beam").AddComponent<LineRenderer>()), ("pillarDoorGUIDStr", doorGuid));
        // Each pillar type maps to the hat interactor on that pillar's object, which is how a
        // wearer lights it.
        Dictionary<AncientTrialBeamPillarType, AncientTrialHatInteractor> pillars = order.ToDictionary(x => x,
            x => Add<AncientTrialBeamPillar>("Pillar " + x, ("pillarType", x), ("pillarMainGUIDStr", mainGuid)).GetComponent<AncientTrialHatInteractor>());
        Engine.Step(1);
        // Lights a pillar as the wearer would, with the 0.5 passed as given, then waits 2 s for
        // the beam to settle.
        Action<AncientTrialBeamPillarType> light = x =>
        {
            pillars[x].ServerSetAsInteractor(wearer, 0.5f);
            Seconds(2f);
        };

        // Midday first is out of order. After SunRise, Midday is expected to stay unavailable
        // until the sequence clears.
        light(AncientTrialBeamPillarType.Midday);
        light(AncientTrialBeamPillarType.SunRise);
        Assert.False(pillars[AncientTrialBeamPillarType.Midday].IsAllowedToBeActivated());
        light(AncientTrialBeamPillarType.SunSet);
        // Three more seconds after the wrong sequence ends, every pillar can be activated again
        // and the door is still shut.
        Seconds(3f);
        Assert.All(pillars.Values, x => Assert.True(x.IsAllowedToBeActivated()));
        Assert.False(door.GetBool("bOpen"));

        foreach (AncientTrialBeamPillarType type in order)
            light(type);
        // After the right order the door is expected to stay shut at 2.5 s and to be open by 5 s.
        Seconds(2.5f);
        Assert.False(door.GetBool("bOpen"));
        Seconds(2.5f);
        Assert.True(door.GetBool("bOpen"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HoverPlatformRisesToItsHeightHoversThereAndSinksBackWhereItStarted()
    {
        Host();
        // The platform is a kinematic body starting at y 1, with a target height of 5. The flat
        // curve adds no bobbing, so the height can be compared exactly.
        Rigidbody platform = new GameObject("Platform").AddComponent<Rigidbody>();
        platform.isKinematic = true;
        platform.position = new Vector3(0f, 1f, 0f);
        Transform height = new GameObject("Height").transform;
        height.position = new Vector3(0f, 5f, 0f);
        AncientTrialHoverPlatform hover = Add<AncientTrialHoverPlatform>("HoverPlatform",
            ("platformRigidbody", platform), ("heightTransform", height), ("hoverCurve", AnimationCurve.Constant(0f, 10f, 0f)), ("riseSpeed", 2f), ("lowerSpeed", 4f));
        Engine.Step(1);

        hover.SetHovering(true);
        Seconds(1f);
        // Rising covers 4 m at 2 per second, so 2 s in all; after 1 s the platform is about
        // halfway, near y 3.
        Assert.InRange(platform.position.y, 2.8f, 3.2f);
        Seconds(1.2f);
        // By 2.2 s it is expected to be at 5 and to hold there while hovering.
        Assert.Equal(5f, platform.position.y, 3);
        Seconds(3f);
        Assert.Equal(5f, platform.position.y, 3);

        hover.SetHovering(false);
        // Lowering is twice as fast at 4 per second: near y 3 after 0.5 s and back at 1 by 1.2 s.
        Seconds(0.5f);
        Assert.InRange(platform.position.y, 2.8f, 3.2f);
        Seconds(0.7f);
        Assert.Equal(1f, platform.position.y, 3);
        // The platform still reports animating right after reaching its start, and stops within
        // about another 1.1 s.
        Assert.True(hover.IsAnimating());
        Seconds(1.1f);
        Assert.False(hover.IsAnimating());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void OnceTheTrialsAreCompletedTheScrollTableShowsEveryScrollAndEveryCaveClueIsLit()
    {
        const string missionGuid = "1c6e2f3a-7b8d-4e9f-a0b1-c2d3e4f5a610";
        // HostPlayer supplies the active save slot whose mission data is replaced below.
        HostPlayer(0);
        SaveMissionData missions = new SaveMissionData();
        missions.Complete(Guid.Parse(missionGuid));
        SaveGameManager.Instance.GetActiveSlotData().missionData = missions;
        // The world's mission manager takes the slot's mission data as it is enabled.
        UnitySingleton<WorldMissionManager>.Instance.gameObject.SetActive(false);
        UnitySingleton<WorldMissionManager>.Instance.gameObject.SetActive(true);
        Material found = new Material(Shader.Find("Standard")), notFound = new Material(Shader.Find("Standard"));
        // One clue is made for each scroll chest type, all hidden while not found, so the found
        // material on each proves that it was revealed.
        AncientTrialMissionScrollCluesData[] clues = Enum.GetValues(typeof(AncientTrialsScrollChestType)).Cast<AncientTrialsScrollChestType>().Select(x =>
        {
            AncientTrialMissionScrollCluesData clue = new AncientTrialMissionScrollCluesData();
            Set(clue, "scrollType", x);
            Set(clue, "renderer", new GameObject("Clue " + x).AddComponent<MeshRenderer>());
            Set(clue, "foundMaterial", found);
            Set(clue, "notFoundMaterial", notFound);
            Set(clue, "bHideWhenNotFound", true);
            return clue;
        }).ToArray();
        Add<AncientTrialMissionScrollClues>("CaveClues", ("scrollClues", clues), ("ancientTrialMissionGUIDStr", missionGuid));
        // Four scrolls start inactive; completing the mission is expected to show each of them.
        GameObject[] scrolls = Enumerable.Range(0, 4).Select(i => new GameObject("Scroll " + i)).ToArray();
        Array.ForEach(scrolls, x => x.SetActive(false));
        Add<AncientTrialMissionScrollTable>("ScrollTable", ("scrollGameObjects", scrolls), ("ancientMissionGUIDStr", missionGuid));
        Engine.Step(1);

        Assert.All(scrolls, x => Assert.True(x.activeSelf));
        // Each clue's renderer is found again by the name it was given ("Clue " plus its type) and
        // must carry the found material.
        Assert.All(clues, x => Assert.Same(found, UnityEngine.Object.FindObjectsOfType<MeshRenderer>().Single(r => r.name == "Clue " + x.GetScrollChestType()).sharedMaterial));
        Assert.Empty(exceptions);
    }

    // ---- Races ----

    /// <summary>A car prefab with a driver's seat, registered as a network prefab.</summary>
    private static PlayerVehicle CarPrefab()
    {
        // The car is built at the top level, with its road movement, input, one seat 0.5 m up and
        // an exit 2 m to its left, all while inactive.
        GameObject car = new GameObject("RaceCar");
        car.SetActive(false);
        car.AddComponent<Rigidbody>();
        PlayerVehicleRoad vehicle = car.AddComponent<PlayerVehicleRoad>();
        car.AddComponent<PlayerVehicleRoadMovement>();
        car.AddComponent<PlayerVehicleRoadInput>();
        PlayerSeat seat = Child(car, "Seat", new Vector3(0f, 0.5f, 0f)).gameObject.AddComponent<PlayerSeat>();
        Set(seat, "seatExitTransform", Child(car, "Exit", new Vector3(-2f, 0f, 0f)));
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        Set(seats, "playerSeats", new[] { seat });
        Set(car.AddComponent<ActionEnterExitInteract>(), "seatAllocation", seats);
        // The car is registered as a resource under its asset id and activated, then registered
        // with the network manager, so a race can spawn it.
        string assetId = vehicle.GetAssetIdRaw();
        Engine.AddResource(assetId, car);
        car.SetActive(true);
        HawkNetworkManager.DefaultInstance.RegisterPrefabs(new[] { new UnityEngine.AddressableAssets.AssetReference(assetId) });
        return vehicle;
    }

    [Fact]
    public void RaceCountsCheckpointsOnlyInTrackOrderAndPaysAtTheLastCheckpointOfTheLastLap()
    {
        // Sets up a race of two laps over three checkpoints 20 m apart along z, with one start
        // point 5 m behind the first, paying 40 on completion.
        PlayerController player = HostPlayer(0);
        PlayerCharacter character = Character(player);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();
        RaceJobMission race = JobPrefab<RaceJobMission>("RaceJob", (go, mission) =>
        {
            GameObject starts = Child(go, "StartPoints").gameObject;
            Child(starts, "Start 1", new Vector3(0f, 0f, -5f));
            GameObject track = Child(go, "Track").gameObject;
            track.AddComponent<RaceJobTrack>();
            for (int i = 0; i < 3; i++)
            {
                Transform node = Child(track, "Checkpoint " + i, new Vector3(0f, 0f, 20f * i));
                node.gameObject.AddComponent<RaceJobMarkerNode>();
                // Each checkpoint node carries its own trigger, so a body touching it is a reach.
                Trigger(node);
            }
            Set(mission, "laps", 2);
            Set(mission, "playerStartPoints", starts.transform);
            Set(mission, "defaultVehicle", CarPrefab());
            Set(mission, "rewardsOnComplete", Pay(40));
        });
        RaceGroundJobDispensor dispensor = Add<RaceGroundJobDispensor>("RaceDispensor", ("jobMissionPrefabs", new[] { race }));
        Engine.Step(1);

        // Starting the job is expected to put the player on the job and seat them as the driver of
        // a spawned race car.
        dispensor.StartJob(race, null, player);
        Engine.Step(1);
        Assert.True(employment.IsAlreadyOnAJob());
        Collider body = character.GetComponentInChildren<PlayerBody>().GetComponent<Collider>();
        // The checkpoint colliders come back in child order, which is the order they were created:
        // 0, 1, 2.
        Collider[] checkpoints = UnityEngine.Object.FindObjectOfType<RaceJobTrack>().GetComponentsInChildren<Collider>();
        Action<int> reach = i => Touch(checkpoints[i], body);
        PlayerVehicle car = UnityEngine.Object.FindObjectsOfType<PlayerVehicle>().Single();
        Assert.Same(player, car.GetDriverPlayerController());
        // The car is locked at 4.5 s and free by 6.5 s, which covers the start countdown.
        Seconds(4.5f);
        Assert.True(car.IsLockedMovement());
        Seconds(2f);
        Assert.False(car.IsLockedMovement());

        // Checkpoints 1 and 2 before 0 are out of order and are expected to count for nothing. The
        // second reach of 0 is a repeat and is also ignored, so 0, 1, 2 completes lap one.
        reach(1);
        reach(2);
        reach(0);
        reach(0);
        reach(1);
        Assert.Equal(0, employment.GetLocalMoney());
        reach(2);
        // After lap one the job runs on, with no pay.
        Assert.True(employment.IsAlreadyOnAJob());
        reach(0);
        reach(1);
        Assert.Equal(0, employment.GetLocalMoney());
        // Checkpoint 2 of the last lap ends the race: 40 is paid and the job ends.
        reach(2);
        Engine.Step(2);
        Assert.Equal(40, employment.GetLocalMoney());
        Assert.False(employment.IsAlreadyOnAJob());
        Assert.Empty(exceptions);
    }

    // ---- Disco ----

    private const string DiscoFloorGuid = "2d7f3a4b-8c9e-4fa0-b1c2-d3e4f5a6b701";

    /// <summary>A dance floor with one player's grid of nine tiles (top left first), and the disco job at it.</summary>
    private static (GenericJobDispensor dispensor, DiscoJobMission job, Collider[] tiles) Disco(int pay)
    {
        // The floor is reached by its GUID, and one floor player owns the nine tile grid.
        GameObject floor = new GameObject("DiscoFloor");
        floor.SetActive(false);
        Set(floor.AddComponent<GUIDComponent>(), "guidString", DiscoFloorGuid);
        GameObject grid = Child(floor, "Grid").gameObject;
        Collider[] tiles = Enumerable.Range(0, 9).Select(i =>
        {
            // Tile i sits at column i % 3 and row i / 3, with rows going along -z. Tile 4 is the
            // centre at (1, 0, -1) and tile 8 the far corner at (2, 0, -2).
            GameObject tile = Child(grid, "Tile " + i, new Vector3(i % 3, 0f, -(i / 3))).gameObject;
            BoxCollider box = tile.AddComponent<BoxCollider>();
            box.isTrigger = true;
            Set(tile.AddComponent<DiscoDanceFloorTile>(), "renderer", tile.AddComponent<MeshRenderer>());
            return (Collider)box;
        }).ToArray();
        DiscoDanceFloorGrid danceGrid = grid.AddComponent<DiscoDanceFloorGrid>();
        Set(danceGrid, "tiles", tiles.Select(x => x.GetComponent<DiscoDanceFloorTile>()).ToArray());
        Set(danceGrid, "hideWhenActive", new GameObject[0]);
        Set(danceGrid, "showWhenActive", new GameObject[0]);
        DiscoDanceFloor danceFloor = floor.AddComponent<DiscoDanceFloor>();
        // Only one player slot is set up on the floor, which is enough for the solo dance tests.
        Set(danceFloor, "floorPlayers", new[] { new DiscoDanceFloorPlayer { grid = danceGrid } });
        Set(danceFloor, "playerCharacterPrefab", CharacterPrefab());
        Set(danceFloor, "outsideSpawnPoints", new List<PlayerCharacterSpawnPoint>());
        floor.SetActive(true);

        // The disco job finds its floor by GUID and pays the given amount on completion.
        DiscoJobMission disco = JobPrefab<DiscoJobMission>("DiscoJob", (go, mission) =>
        {
            Set(mission, "discoFloorGUIDStr", DiscoFloorGuid);
            Set(mission, "rewardsOnComplete", Pay(pay));
        });
        GenericJobDispensor dispensor = Add<GenericJobDispensor>("DiscoDispensor", ("jobMissionPrefabs", new JobMission[] { disco }));
        Engine.Step(1);
        return (dispensor, disco, tiles);
    }

    /// <summary>Plays the tempo track's marker, as the music reaches it.</summary>
    private static void Marker(string name)
    {
        // Assumes exactly one disco job has started. The marker is fired on that job's server
        // tempo event at position 0, through the engine's FMOD host, as if the music reached it.
        DiscoJobMission running = UnityEngine.Object.FindObjectsOfType<DiscoJobMission>().Single(x => x.IsJobStarted());
        FMOD.Studio.EventInstance tempo = (FMOD.Studio.EventInstance)typeof(DiscoJobMission).GetField("serverTempoInstance", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(running);
        FMOD.StandIn.Host.FireTimelineMarker(tempo, name, 0);
    }

    [Fact]
    public void DancerWhoStepsOnTheLitTilesOnTheBeatUntilTheSongEndsIsPaid()
    {
        PlayerController player = HostPlayer(0);
        Collider feet = Character(player).GetComponentInChildren<PlayerBody>().GetComponent<Collider>();
        (GenericJobDispensor dispensor, DiscoJobMission disco, Collider[] tiles) = Disco(25);
        // success follows the floor's running success value through its change event.
        float success = 0f;
        UnityEngine.Object.FindObjectOfType<DiscoDanceFloor>().onDiscoSuccessValueChanged += x => success = x;
        dispensor.StartJob(disco, null, player);
        Engine.Step(2);
        // After two steps, the grid's centre tile is expected to be active.
        Assert.True(tiles[4].gameObject.activeInHierarchy);

        // Tile 4 is stepped on 1.832 s after MM.
        Marker("MM");
        Seconds(1.832f);
        Touch(tiles[4], feet);
        Marker("BR");
        // Tile 8 is stepped on 0.15 s later than the previous step's timing after its marker, and
        // it still scores in full.
        Seconds(1.832f + 0.15f);
        Touch(tiles[8], feet);
        Seconds(0.2f);
        // Two judged steps give 0.6; the early step test shows that one on-beat step is worth 0.3.
        Assert.Equal(0.6f, success, 3);

        // EOT ends the song: the dancer is paid 25 and leaves the job.
        Marker("EOT");
        Engine.Step(2);
        Assert.Equal(25, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void EarlyStepsAndMissedTilesCostTheDancerDoubleWhileAheadAndFailTheJobAtTheBottom()
    {
        PlayerController player = HostPlayer(0);
        Collider feet = Character(player).GetComponentInChildren<PlayerBody>().GetComponent<Collider>();
        (GenericJobDispensor dispensor, DiscoJobMission disco, Collider[] tiles) = Disco(25);
        float success = 0f;
        UnityEngine.Object.FindObjectOfType<DiscoDanceFloor>().onDiscoSuccessValueChanged += x => success = x;
        dispensor.StartJob(disco, null, player);
        Engine.Step(2);

        // The first step is on the beat, 1.9 s after TL, which takes success from 0 to 0.3.
        Marker("TL"); // on the beat
        Seconds(1.9f);
        Touch(tiles[0], feet);
        Marker("TM"); // far too early: the step is not judged, and the tile is missed
        Seconds(0.2f);
        Touch(tiles[1], feet);
        Seconds(0.2f);
        // The tile 1 step 0.2 s after TM is not judged, so success is still 0.3.
        Assert.Equal(0.3f, success, 3);
        Seconds(2.5f);
        // The miss costs double while success is above zero: 0.3 minus 0.6 gives -0.3.
        Assert.Equal(-0.3f, success, 3);

        Marker("TR"); // early
        Seconds(1f);
        Touch(tiles[2], feet);
        Seconds(0.2f);
        // An early step once behind costs the single 0.3: from -0.3 to -0.6.
        Assert.Equal(-0.6f, success, 3);
        Marker("ML");
        Seconds(3f);
        // A missed ML costs 0.3 more, to -0.9, and the job carries on.
        Assert.Equal(-0.9f, success, 3);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());

        Marker("MR");
        Seconds(3f);
        // MR's miss would give -1.2, but success stops at -1 and the job fails with nothing paid.
        Assert.Equal(-1f, success, 3);
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(0, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Empty(exceptions);
    }

    // ---- Quiz ----

    private const string QuizSeatsGuid = "3e8a4b5c-9d0f-4a1b-c2d3-e4f5a6b7c801", QuizDeskGuid = "3e8a4b5c-9d0f-4a1b-c2d3-e4f5a6b7c802";

    /// <summary>The studio (seats, score desk) and the quiz job at it: three questions whose answer is B, a prize paying
    /// prize, and a presenter whose line after a right answer shows the score.</summary>
    private static (QuizMasterJobDispensor dispensor, QuizMasterJobMission job, TextMeshPro score) Quiz(int seats, int prize)
    {
        // Every seat shares the one seat GUID, so the job finds them all through it. Each seat has
        // a single PlayerSeat with an exit 2 m ahead.
        for (int i = 0; i < seats; i++)
        {
            ActionEnterExitInteract seat = WithGuid<StaticObject>("QuizSeat " + i, QuizSeatsGuid).gameObject.AddComponent<ActionEnterExitInteract>();
            PlayerSeat place = Child(seat.gameObject, "Seat").gameObject.AddComponent<PlayerSeat>();
            Set(place, "seatExitTransform", Child(seat.gameObject, "Exit", new Vector3(0f, 0f, 2f)));
            VehicleSeatAllocation allocation = new VehicleSeatAllocation();
            Set(allocation, "playerSeats", new[] { place });
            Set(seat, "seatAllocation", allocation);
        }
        TextMeshPro score = new GameObject("Score").AddComponent<TextMeshPro>();
        WithGuid<QuizMasterDesk>("ScoreDesk", QuizDeskGuid, ("scoreText", score));

        QuizMasterQuestionsData questions = ScriptableObject.CreateInstance<QuizMasterQuestionsData>();
        // Three questions exist, each answered by B, but maxQuestions limits a quiz to two.
        Set(questions, "questions", Enumerable.Range(1, 3).Select(i => new QuizMasterQuestion { question = "Question " + i, correctAnswer = JobAnswerButtonType.B }).ToArray());
        MissionDialogScriptableObject correct = ScriptableObject.CreateInstance<MissionDialogScriptableObject>();
        // The correct answer dialog holds three empty entries.
        Set(correct, "dialogDatas", new MissionDialogData[3]);
        QuizMasterJobMission quiz = JobPrefab<QuizMasterJobMission>("QuizJob", (go, mission) =>
        {
            Set(mission, "questionsData", questions);
            Set(mission, "quizSeatsGuidStr", QuizSeatsGuid);
            Set(mission, "deskScoreGuidStr", QuizDeskGuid);
            Set(mission, "maxQuestions", 2);
            Set(mission, "rewardMoney", 0);
            // The whole payout is one prize of prize coins, since the plain reward money is 0.
            Set(mission, "prizes", new[] { new QuizMasterPrize { reward = Pay(prize)[0] } });
            Set(mission, "correctDialog", new[] { correct });
        });
        QuizMasterJobDispensor dispensor = Add<QuizMasterJobDispensor>("QuizDispensor", ("jobMissionPrefabs", new[] { quiz }));
        Engine.Step(1);
        return (dispensor, quiz, score);
    }

    /// <summary>The player clicks an answer button on their job screen.</summary>
    private static void Answer(PlayerController player, JobAnswerButtonType answer) => PressButton(answer.ToString(), player.GetPlayerBasedUI());

    [Theory]
    [InlineData(JobAnswerButtonType.B, 30)]
    [InlineData(JobAnswerButtonType.A, 0)]
    public void QuizContestantWinsThePrizeOnlyByAnsweringEveryQuestionRight(JobAnswerButtonType secondAnswer, int paid)
    {
        PlayerController player = HostPlayerWithCharacter();
        (QuizMasterJobDispensor dispensor, QuizMasterJobMission quiz, TextMeshPro score) = Quiz(1, 30);
        dispensor.StartJob(quiz, null, player);
        // Within a second the job is expected to have started and to have seated the player as the
        // seat's driver.
        Seconds(1f);
        Assert.True(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        ActionEnterExitInteract seat = UnityEngine.Object.FindObjectOfType<ActionEnterExitInteract>();
        Assert.Same(player, seat.GetDriverController());
        UIJobComponentJobAnswerButtons answers = player.GetPlayerBasedUI().GetComponentInChildren<UIJobComponentJobAnswerButtons>();
        // The job screen shows four answer buttons labelled A to D, the labels that Answer presses
        // by.
        Assert.Equal(new[] { "A", "B", "C", "D" }, answers.GetComponentsInChildren<UnityEngine.UI.Button>().Select(x => x.GetComponentInChildren<UnityEngine.UI.Text>().text));

        Answer(player, JobAnswerButtonType.B);
        // An answer hides the buttons until the presenter's next question.
        Assert.False(answers.IsShowing());
        Seconds(20f);
        // After a right first answer the desk shows a score of 1.
        Assert.Equal("1", score.text);
        Answer(player, secondAnswer);
        Seconds(20f);

        // Either way the quiz ends after two questions: the player leaves the job and the seat.
        // The prize of 30 is paid only when both answers are right.
        Assert.False(player.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Null(seat.GetDriverController());
        Assert.Equal(paid, player.GetPlayerControllerEmployment().GetLocalMoney());
        Assert.Empty(exceptions);
    }

    /// <summary>The host's second local player (couch co-op), with its save data.</summary>
    private static PlayerController SecondPlayer()
    {
        // Must run after HostPlayer, because it fills slot 1 of the save slot that HostPlayer made
        // active.
        SaveSlotInfoData slot = SaveGameManager.Instance.GetActiveSlotData();
        SavePlayerPersistentData save = new SavePlayerPersistentData();
        save.PostLoad();
        slot.playerPersistentDatas[1] = save;
        slot.playerSettingsData[1] = new SavePlayerSettingsData();
        return LocalPlayer(1, "PlayerController 2");
    }

    [Theory]
    [InlineData(JobAnswerButtonType.B, JobAnswerButtonType.A, true)]
    [InlineData(JobAnswerButtonType.A, JobAnswerButtonType.B, false)]
    public void QuizTeamSplitEvenlyBetweenTwoAnswersIsJudgedOnTheAnswerGivenFirst(JobAnswerButtonType first, JobAnswerButtonType second, bool bStillPlaying)
    {
        // The first player already has a character from HostPlayerWithCharacter; the second gets
        // one here.
        PlayerController one = HostPlayerWithCharacter(), two = SecondPlayer();
        Character(two);
        (QuizMasterJobDispensor dispensor, QuizMasterJobMission quiz, _) = Quiz(2, 30);
        dispensor.StartJob(quiz, null, one, two);
        Seconds(1f);
        Assert.True(two.GetPlayerControllerEmployment().IsAlreadyOnAJob());

        // Each player gives a different answer; the first one given decides. A right first answer
        // keeps both players on the job, and a wrong one ends it for both.
        Answer(two, first);
        Answer(one, second);
        Seconds(20f);
        Assert.Equal(bStillPlaying, one.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Equal(bStillPlaying, two.GetPlayerControllerEmployment().IsAlreadyOnAJob());
        Assert.Empty(exceptions);
    }

    // ---- Arcade: the trash dispensor ----

    /// <summary>A network prefab of a component, registered under its asset id.</summary>
    private static GameObject NetworkPrefabOf<T>(string name, params (string field, object value)[] fields) where T : HawkNetworkBehaviour
    {
        // The object is registered as a resource under its asset id while inactive, then activated
        // and registered with the network manager, so it can be spawned over the network.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        foreach ((string field, object value) in fields)
            Set(component, field, value);
        Engine.AddResource(component.GetAssetIdRaw(), go);
        go.SetActive(true);
        HawkNetworkManager.DefaultInstance.RegisterPrefabs(new[] { new UnityEngine.AddressableAssets.AssetReference(component.GetAssetIdRaw()) });
        return go;
    }

    private static PlayerCharacterSpawnPoint SpawnPoint(string name, Vector3 position)
    {
        // A spawn point the gamemode reads only for its position.
        PlayerCharacterSpawnPoint point = new GameObject(name).AddComponent<PlayerCharacterSpawnPoint>();
        point.transform.position = position;
        return point;
    }

    /// <summary>
    /// The trash dispensor arcade scene as a host with two local players plays it (the editor's fake server, which the
    /// gamemode lets play with fewer than two connections): its gamemode and the loaded save slot, with the start's player
    /// UI and scoreboard canvas.
    /// </summary>
    private static TrashDispensorGamemode TrashDispensorArcade()
    {
        // Prefabs are registered and Rewired exists before hosting. The server type is switched to
        // the editor's fake server after HostServer.
        Prefabs.Register();
        new GameObject("Rewired Input Manager").AddComponent<Rewired.InputManager>();
        HawkNetworkManager.DefaultInstance.HostServer(4);
        Set(WobblyNetworkManager.Instance, "serverType", WobblyNetworkManager.ServerType.EditorFakeServer);
        new GameObject("GameInstance").AddComponent<GameInstance>();
        new GameObject("LocalPlayerManager").AddComponent<LocalPlayerManager>();
        new GameObject("Loading-Canvas").AddComponent<UILoadingCanvas>();
        // Both player slots get loaded save data and settings, one for each local player.
        SaveSlotInfoData slot = new SaveSlotInfoData { lastSelectedPlayerSlot = 0 };
        for (int i = 0; i < 2; i++)
        {
            slot.playerPersistentDatas[i] = new SavePlayerPersistentData();
            slot.playerPersistentDatas[i].PostLoad();
            slot.playerSettingsData[i] = new SavePlayerSettingsData();
        }
        Set(slot, "bLoaded", true);
        Set(SaveGameManager.Instance, "activeSlotInfoData", slot);

        PlayerCharacter character = CharacterPrefab();
        GameObject go = new GameObject("TrashDispensorGamemode");
        go.SetActive(false);
        TrashDispensorGamemode gamemode = go.AddComponent<TrashDispensorGamemode>();
        Set(gamemode, "gameStatePrefab", NetworkPrefabOf<TrashDispensorGameState>("TrashDispensorGameState").GetComponent<BaseGameState>());
        Set(gamemode, "playerControllerPrefab", NetworkPrefabOf<TrashDispensorPlayerController>("TrashDispensorPlayerController", ("playerCharacterPrefab", character)).GetComponent<PlayerController>());
        Set(gamemode, "trashManSpawnTransform", SpawnPoint("TrashmanSpawn", new Vector3(0f, 5f, 0f)));
        Set(gamemode, "nonTrashmanSpawnPoints", new[] { SpawnPoint("FloorSpawn", new Vector3(3f, 0f, 0f)) });
        // The clothes field's type is not named here, so the field is filled with a fresh instance
        // of whatever type it declares, through that type's parameterless constructor.
        FieldInfo clothes = typeof(TrashDispensorGamemode).GetField("trashManClothes", BindingFlags.NonPublic | BindingFlags.Instance);
        clothes.SetValue(gamemode, Activator.CreateInstance(clothes.FieldType));
        go.SetActive(true);
        // The win scene is registered under the name the gamemode loads. Its four podium places
        // step 2 m along x and 0.3 m down: (0, 1, 0), (2, 0.7, 0), (4, 0.4, 0), (6, 0.1, 0).
        Engine.AddScene("Arcade_Additive_Win", () =>
        {
            GameObject podium = new GameObject("ArcadeWin");
            podium.SetActive(false);
            ArcadeWin win = podium.AddComponent<ArcadeWin>();
            for (int i = 0; i < 4; i++)
                Set(win, new[] { "first", "second", "third", "fourth" }[i] + "PlacePlayerSpawnTransform", Child(podium, "Place " + (i + 1), new Vector3(2f * i, 1f - 0.3f * i, 0f)));
            podium.SetActive(true);
        });
        // Thirty steps let the gamemode start up before a second controller is added for the
        // host's connection; the match test counts two controllers afterwards.
        Engine.Step(30);
        gamemode.SpawnPlayerController(HawkNetworkManager.DefaultInstance.GetPlayers()[0], null, 1);
        Engine.Step(2);
        return gamemode;
    }

    [Fact]
    public void KnockingOutTheTrashmanScoresTheSurvivorsAndTheFirstToFourPointsWinsTheMatch()
    {
        // The fixed seed makes the trashman choices repeat from run to run.
        UnityEngine.Random.InitState(7);
        TrashDispensorGamemode arcade = TrashDispensorArcade();
        TrashDispensorGameState state = (TrashDispensorGameState)arcade.GetBaseGameState();
        List<PlayerController> players = arcade.GetPlayerControllers();
        Assert.Equal(2, players.Count);
        Dictionary<PlayerController, int> points = players.ToDictionary(x => x, x => 0);
        UIArcadeScoreboard scoreboard = UnitySingleton<UIArcadeCanvas>.Instance.GetUIArcadeScoreboard();

        arcade.SetGameState(GamemodeState.MatchStarted);
        // With two players, one of them reaches four points within at most seven rounds, so the
        // cap of 8 is never the limit.
        for (int round = 0; round < 8 && !arcade.GetWinningPlayer(); round++)
        {
            Engine.Step(2);
            TrashDispensorPlayerController trashman = state.GetTrashmanPlayerController();
            Assert.True(trashman);
            Assert.All(players, x => Assert.True(x.GetPlayerCharacter()));
            // The Game state is set for each round, after the new trashman is expected to have
            // been picked and every player to have a character.
            arcade.SetGameState(GamemodeState.Game);
            Engine.Step(2);
            Assert.Equal("Take out the trash!", trashman.GetUITrashDispensor().GetComponentInChildren<UnityEngine.UI.Text>(true).text);

            // DestoryPlayerCharacter is the gamemode's own name. Destroying the trashman's
            // character ends the round: the scoreboard shows, every character is cleared, and the
            // other player scores.
            arcade.DestoryPlayerCharacter(trashman);
            Engine.Step(2);
            Assert.True(scoreboard.IsShowing());
            Assert.All(players, x => Assert.False(x.GetPlayerCharacter()));
            points[players.Single(x => x != trashman)]++;
            // The scoreboard counts down from the round's end and then moves the match on.
            for (int frame = 0; frame < 600 && scoreboard.IsShowing(); frame++)
                Engine.Step(1);
            // 600 steps is ten seconds, the most the scoreboard is given to count down and hide.
            Assert.False(scoreboard.IsShowing());
        }

        // Exactly one player holds four points, and the gamemode must name that player as the
        // winner.
        PlayerController winner = points.Single(x => x.Value == 4).Key, loser = players.Single(x => x != winner);
        Assert.Same(winner, arcade.GetWinningPlayer());
        // The win scene puts the players on the podium one place a second, the winner first.
        Engine.Step(10);
        // Within ten steps the win scene is loaded; the winner is placed first and the loser a
        // second later.
        Assert.True(UnityEngine.SceneManagement.SceneManager.GetSceneByName("Arcade_Additive_Win").IsValid());
        Assert.True(winner.GetPlayerCharacter());
        Assert.False(loser.GetPlayerCharacter());
        Seconds(1f);
        Assert.True(loser.GetPlayerCharacter());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PressingFDuringATrashDispensorRoundNeitherScoresNorEndsTheRound()
    {
        // Uses the same seed and setup as the match test, but plays one round in the Game state
        // only.
        UnityEngine.Random.InitState(7);
        TrashDispensorGamemode arcade = TrashDispensorArcade();
        List<PlayerController> players = arcade.GetPlayerControllers();
        UIArcadeScoreboard scoreboard = UnitySingleton<UIArcadeCanvas>.Instance.GetUIArcadeScoreboard();
        arcade.SetGameState(GamemodeState.MatchStarted);
        Engine.Step(2);
        arcade.SetGameState(GamemodeState.Game);
        Engine.Step(2);

        // F is held for a single step and then released.
        Engine.SetKey(KeyCode.F, true);
        Engine.Step(1);
        Engine.SetKey(KeyCode.F, false);
        Engine.Step(2);

        // No scoreboard and no lost character: the key neither scores nor ends the round.
        Assert.False(scoreboard.IsShowing());
        Assert.All(players, x => Assert.True(x.GetPlayerCharacter()));
        Assert.Empty(exceptions);
    }

    // ---- Arcade machines ----

    [Fact]
    public void SittingAtTheWobblyRunCabinetStartsTheGameOnThePlayersScreenAndLeavingStopsIt()
    {
        // Two local players with characters. The thirty steps let their UI and characters settle
        // before the cabinet exists.
        Prefabs.Register();
        PlayerController player = HostPlayer(0), other = SecondPlayer();
        Character(player);
        Character(other);
        Engine.Step(30);
        GameObject cabinet = new GameObject("ArcadeMachine");
        cabinet.SetActive(false);
        // The cabinet has two stools, each with its own exit child in front of the cabinet.
        PlayerSeat[] stools = Enumerable.Range(0, 2).Select(i => Child(cabinet, "Stool " + i).gameObject.AddComponent<PlayerSeat>()).ToArray();
        Array.ForEach(stools, x => Set(x, "seatExitTransform", Child(cabinet, "Exit", new Vector3(0f, 0f, 1f))));
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        Set(seats, "playerSeats", stools);
        Set(cabinet.AddComponent<ActionEnterExitInteract>(), "seatAllocation", seats);
        // The sprite sheet is a blank 256 by 128 texture.
        Texture2D sprites = new Texture2D(256, 128);
        WobblyRunArcadeMachineGame game = cabinet.AddComponent<WobblyRunArcadeMachineGame>();
        Set(game, "spriteSheet", sprites);
        Set(cabinet.AddComponent<ArcadeMachine>(), "game", game);
        cabinet.SetActive(true);
        Engine.Step(1);
        ActionEnterExitInteract interact = cabinet.GetComponent<ActionEnterExitInteract>();
        UIPlayerBasedArcadeMachineCanvas screen = player.GetPlayerBasedUI().GetArcadeMachineCanvas();

        interact.RequestEnter(player);
        Engine.Step(2);
        Assert.Same(player, interact.GetDriverController());
        // The second stool is free, but the cabinet is expected to refuse the other player while
        // someone plays.
        Assert.False(interact.IsAvaliableToEnter(other));
        Assert.True(screen.IsShowing());
        // The screen's raw image shows the game's own private "context" texture, and the game's
        // pixel buffer is 160 by 160.
        Assert.Same(Get<Texture2D>(game, "context"), screen.GetComponentInChildren<UnityEngine.UI.RawImage>().texture);
        Assert.Equal(160 * 160, game.pixels.Length);

        // Leaving frees the cabinet for the other player and hides the screen.
        interact.RequestExit(player);
        Engine.Step(2);
        Assert.True(interact.IsAvaliableToEnter(other));
        Assert.False(screen.IsShowing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void WobblyRunnerFallsOntoTheGrassAndJumpsThirtyTwoPixelsOnlyFromTheGround()
    {
        // The runner is driven by hand, with no cabinet or screen: the game's input manager is
        // bound to the player, and a level and runner are built directly on a blank sprite sheet.
        PlayerController player = HostPlayer(0);
        Rewired.Player input = player.GetPlayerControllerInputManager().GetRewiredPlayer();
        WobblyRunArcadeMachineGame game = new GameObject("Cabinet").AddComponent<WobblyRunArcadeMachineGame>();
        game.inputManager.Assign(player);
        ArcadeMachineTexture sprites = new ArcadeMachineTexture(new Texture2D(256, 128));
        WobblyRunLevel level = new WobblyRunLevel(game, sprites);
        // The runner starts at (32, 160), in the air above the ground.
        WobblyRunPlayer runner = new WobblyRunPlayer(game, level, sprites, new Vector2(32f, 160f));
        // Each frame sets the button, steps the engine, updates input, advances the runner by a
        // fixed 1/30 s, and returns its height, which drops while it falls.
        Func<bool, float> frame = jump =>
        {
            input.SetButton("UIVertical", jump);
            Engine.Step(1);
            game.inputManager.UpdateUnity();
            runner.Update(1f / 30f);
            game.inputManager.PostUpdate(1f / 30f);
            return runner.GetPosition().y;
        };

        // Jump held in mid-air does nothing, and the next frame is already lower than 160.
        frame(true); // in the air: no jump
        Assert.True(frame(false) < 160f);
        for (int i = 0; i < 40; i++)
            frame(false);
        // Forty frames later the runner rests on the grass at 35.
        Assert.Equal(35f, runner.GetPosition().y);

        // A jump pressed on the first of forty frames peaks between 64 and 70, about 32 above the
        // ground, and lands back at 35.
        float apex = Enumerable.Range(0, 40).Select(i => frame(i == 0)).Max();
        Assert.InRange(apex, 35f + 29f, 35f + 35f);
        Assert.Equal(35f, runner.GetPosition().y);
        Assert.Empty(exceptions);
    }
}
