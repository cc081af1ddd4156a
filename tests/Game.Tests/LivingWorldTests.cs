/*
 * Tests the world's ambient objects under a stepped engine, where the file's own comments treat 60
 * steps as one second. Each test builds its objects inactive, sets their private fields with Set,
 * then activates them. It then drives time with Engine.Step and touches with Engine.BeginContact
 * and EndContact, and asserts on positions, animator triggers and bools, FMOD parameters and
 * traffic counts. Small static builders (Player, Volume, Swing, Sunk, TrafficCarPrefab, Road,
 * Traffic, Light, Node, Npc, Hen) assemble the scenes that several tests share. Most tests end by
 * asserting that the exceptions collection stayed empty, so an error during any step fails them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The living world: animals, seagulls and the island's monsters, the road traffic and its lights, buses, and the
/// parks' and funfair's rides and toys; NPCs walking their routes and stopping to talk.
/// </summary>
public class LivingWorldTests : GameTest
{
    /// <summary>The host's player with its character standing on a floor (the start's prefabs).</summary>
    static PlayerController Player(int money = 0)
    {
        // The box is 100 by 1 by 100 with its centre at y = -0.5, so its top face lies at y = 0
        // and the spawned character has ground at the origin's height.
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(100f, 1f, 100f);
        // The money argument is passed straight through; every caller in this file uses the
        // default of 0.
        return HostPlayerWithCharacter(money);
    }

    /// <summary>
    /// Contacts are fed through this collider so that the game sees the player's body, rather than
    /// some other part, touching a volume.
    /// </summary>
    static Collider Body(PlayerController player) => player.GetPlayerCharacter().GetPlayerBody().GetComponent<Collider>();

    /// <summary>A ferris wheel whose wheel turns round its centre 10 above the base, with a kart hanging at its bottom.</summary>
    [Fact]
    public void FerrisWheelSwitchedOnCarriesItsKartRoundForAMinuteThenStops()
    {
        // The server is hosted with room for 4 players before the wheel exists, so the wheel
        // starts up on the host side.
        HawkNetworkManager.DefaultInstance.HostServer(4);
        GameObject go = new GameObject("FerrisWheel");
        // Building the object inactive lets the private fields be set before the components start
        // up on SetActive(true); most builders in this file follow the same order.
        go.SetActive(false);
        FerrisWheel wheel = go.AddComponent<FerrisWheel>();
        // The wheel's centre is 10 above the base, so the kart at the base hangs 10 from the
        // centre, the radius used in the checks below.
        Rigidbody wheelBody = Child(go, "Wheel", new Vector3(0f, 10f, 0f)).gameObject.AddComponent<Rigidbody>();
        Rigidbody kart = Child(go, "Kart", Vector3.zero).gameObject.AddComponent<Rigidbody>();
        Set(wheel, "wheelRigidbody", wheelBody);
        Set(wheel, "kartsRigidbody", new[] { kart });
        go.SetActive(true);
        Engine.Step(1);

        wheel.ToggleEnabled();
        Engine.Step(180); // 3 s at 10 degrees a second: the kart has swung 30 degrees back round the centre
        // Trace: the kart is turned 30 degrees about the centre (0, 10, 0) at radius 10, so y = 10
        // - 10·cos 30 ≈ 1.34 and z = -10·sin 30 = -5, which gives the two ranges.
        Assert.InRange(kart.position.y, 1.2f, 1.5f);
        Assert.InRange(kart.position.z, -5.2f, -4.8f);

        Engine.Step(3480); // to 61 s
        // The wheel runs for a minute after being switched on, so at 61 s the kart must already be
        // still, and one more second must leave its position exactly unchanged.
        Vector3 stopped = kart.position;
        Engine.Step(60);
        Assert.Equal(stopped, kart.position);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Reads the animator's private set of pending trigger hashes, so a trigger counts as fired
    /// until ResetTrigger clears it; the tests therefore reset a trigger before checking that it is
    /// not fired again.
    /// </summary>
    static bool Triggered(Animator animator, string name) => Get<HashSet<int>>(animator, "triggers").Contains(Animator.StringToHash(name));

    /// <summary>A trigger volume as a child of the parent, with the trigger event T on it.</summary>
    static T Volume<T>(GameObject parent, string name) where T : Component
    {
        // The volume is a child at the parent's origin with a trigger box collider, so contacts
        // with it reach the trigger event.
        GameObject go = Child(parent, name, Vector3.zero).gameObject;
        go.AddComponent<BoxCollider>().isTrigger = true;
        // An existing T on the object is reused rather than a second one added; otherwise T is
        // added after the collider already exists.
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    [Fact]
    public void CardboardMonsterJumpsOutAtAPlayerAndAgainOnlyHalfASecondAfterItsAnimationFinished()
    {
        PlayerController player = Player();
        GameObject go = new GameObject("CardboardMonster");
        go.SetActive(false);
        HauntedCaveCardboardMonster monster = go.AddComponent<HauntedCaveCardboardMonster>();
        Animator animator = go.AddComponent<Animator>();
        ColliderTriggerEvent trigger = Volume<ColliderTriggerEvent>(go, "Trigger");
        Set(monster, "colliderTrigger", trigger);
        Set(monster, "animator", animator);
        Set(monster, "triggerName", "tJump");
        go.SetActive(true);
        // One second of steps lets the monster finish starting up before the first contact.
        Engine.Step(60);

        // The player's body entering the volume fires tJump at once; no step is needed between the
        // contact and the check.
        Engine.BeginContact(Body(player), trigger.GetComponent<Collider>());
        Assert.True(Triggered(animator, "tJump"));

        // Clearing the trigger lets the later checks tell a new jump from the first one.
        animator.ResetTrigger("tJump");
        Engine.EndContact(Body(player), trigger.GetComponent<Collider>());
        Engine.BeginContact(Body(player), trigger.GetComponent<Collider>());
        Assert.False(Triggered(animator, "tJump")); // still playing

        // This signals that the jump animation has ended, which starts the half-second wait before
        // another jump is allowed.
        monster.AnimationEvent_AnimationFinished();
        // 20 steps is a third of a second, still inside the wait, so a fresh entry must not jump.
        Engine.Step(20);
        Engine.EndContact(Body(player), trigger.GetComponent<Collider>());
        Engine.BeginContact(Body(player), trigger.GetComponent<Collider>());
        Assert.False(Triggered(animator, "tJump"));
        // 20 more steps make two thirds of a second since the animation finished, past the half
        // second, so this entry jumps again.
        Engine.Step(20);
        Engine.EndContact(Body(player), trigger.GetComponent<Collider>());
        Engine.BeginContact(Body(player), trigger.GetComponent<Collider>());
        Assert.True(Triggered(animator, "tJump"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SeagullsFlyOffTheFirstTimeAPlayerComesNear()
    {
        PlayerController player = Player();
        GameObject go = new GameObject("Seagulls");
        go.SetActive(false);
        go.AddComponent<StaticObject>();
        SeagullFlyawayTrigger seagulls = Volume<SeagullFlyawayTrigger>(go, "Trigger");
        // The Animator is read from the trigger's object rather than added, so it has to be
        // present once SeagullFlyawayTrigger has been added.
        Animator animator = seagulls.GetComponent<Animator>();
        go.SetActive(true);
        Engine.Step(1);

        // A plain sphere collider that belongs to no player touches first and must not set the
        // birds off.
        Engine.BeginContact(new GameObject("Ball").AddComponent<SphereCollider>(), seagulls.GetComponent<Collider>());
        Assert.False(Triggered(animator, "tFlyaway"));
        Engine.BeginContact(Body(player), seagulls.GetComponent<Collider>());
        Assert.True(Triggered(animator, "tFlyaway"));

        // Once the trigger is cleared, the same player leaving and entering again fires nothing,
        // because the flight happens only the first time.
        animator.ResetTrigger("tFlyaway");
        Engine.EndContact(Body(player), seagulls.GetComponent<Collider>());
        Engine.BeginContact(Body(player), seagulls.GetComponent<Collider>());
        Assert.False(Triggered(animator, "tFlyaway"));
    }

    [Fact]
    public void WindmillBladesTurnAtTheirSpeedWhereTheChunkIsLoaded()
    {
        HostPlayer(0);
        // The world manager is added with a world size extent of 0; with the host player at the
        // origin, the windmill at the origin counts as loaded, as the later checks expect.
        Add<WorldManager>("WorldManager", ("worldSizeExtent", 0u));
        GameObject go = new GameObject("Windmill");
        go.SetActive(false);
        WindMill windmill = go.AddComponent<WindMill>();
        Rigidbody blade = Child(go, "Blade", Vector3.zero).gameObject.AddComponent<Rigidbody>();
        Transform still = Child(go, "BladeNonPhysics", Vector3.zero);
        Set(windmill, "bladeRigidbody", blade);
        Set(windmill, "bladeNonPhysics", still);
        go.SetActive(true);

        // One second of steps: the asserted 19 to 21 degrees about z works out to about 20 degrees
        // a second of blade turn.
        Engine.Step(60);

        // While loaded, the physics blade is shown and the BladeNonPhysics object is hidden.
        Assert.True(blade.gameObject.activeSelf);
        Assert.False(still.gameObject.activeSelf);
        Assert.InRange(blade.rotation.eulerAngles.z, 19f, 21f);
        Assert.Empty(exceptions);
    }

    static GUIDComponent Guid(Component component, string guid)
    {
        // An existing GUIDComponent is reused if there is one, and its private guid string is then
        // overwritten so that other objects can find this one by that text.
        GUIDComponent guidComponent = component.GetComponent<GUIDComponent>() ?? component.gameObject.AddComponent<GUIDComponent>();
        Set(guidComponent, "guidString", guid);
        return guidComponent;
    }

    [Fact]
    public void GreenScreenButtonShowsItsBackdropAndSetsTheStudioSoundsEnvironment()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        // The three materials are made with no shader because only their identity is compared;
        // index 2 is the one that the button picks.
        Material[] backdrops = { new Material((Shader)null), new Material((Shader)null), new Material((Shader)null) };
        GameObject screenObject = new GameObject("GreenScreen");
        screenObject.SetActive(false);
        GreenScreen screen = screenObject.AddComponent<GreenScreen>();
        MeshRenderer renderer = screenObject.AddComponent<MeshRenderer>();
        // The button holds the screen's GUID string and the screen holds the emitter's, so each
        // finds the next through these ids rather than through a direct reference.
        Guid(screen, "6a1e0a56-3b55-4d47-9d8e-7f31c2f0a001");
        Set(screen, "materials", backdrops);
        Set(screen, "meshRenderer", renderer);
        Set(screen, "wobblySoundEmitterGUIDStr", "6a1e0a56-3b55-4d47-9d8e-7f31c2f0a002");
        screenObject.SetActive(true);
        GameObject emitterObject = new GameObject("StudioSound");
        emitterObject.SetActive(false);
        WobblySoundEmitter emitter = emitterObject.AddComponent<WobblySoundEmitter>();
        Set(emitter, "soundEvent", "event:/Objects/Studio");
        Guid(emitter, "6a1e0a56-3b55-4d47-9d8e-7f31c2f0a002");
        emitterObject.SetActive(true);
        GameObject buttonObject = new GameObject("Button");
        buttonObject.SetActive(false);
        buttonObject.AddComponent<StaticObject>();
        TouchInteractButton button = buttonObject.AddComponent<TouchInteractButton>();
        GreenScreenButton greenScreenButton = buttonObject.AddComponent<GreenScreenButton>();
        Set(greenScreenButton, "greenScreenGuid", "6a1e0a56-3b55-4d47-9d8e-7f31c2f0a001");
        Set(greenScreenButton, "materialIndex", (byte)2);
        buttonObject.SetActive(true);
        // Five steps let the screen, emitter and button start up; Play then makes the emitter's
        // event instance exist, so its parameter can be read after the press.
        Engine.Step(5);
        emitter.Play();

        // Pressing the touch button reaches the GreenScreenButton on the same object, which passes
        // its materialIndex of 2 on to the screen.
        button.ButtonPressed();

        Assert.Same(backdrops[2], renderer.sharedMaterial);
        // The Environment parameter on the studio emitter is expected to read 2, the same number
        // as the chosen material index.
        emitter.GetEventInstance().getParameterByName("Environment", out float environment);
        Assert.Equal(2f, environment);
        Assert.Empty(exceptions);
    }

    static float Param(FMOD.Studio.EventInstance instance, string name)
    {
        // The FMOD result code is discarded and only the out value is returned.
        instance.getParameterByName(name, out float value);
        return value;
    }

    [Fact]
    public void HifiPlaysItsPlaylistWhenSwitchedOnAndStepsThroughTheTracksRoundTheEnds()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        Add<WobblySoundRoomManager>("SoundRooms");
        // The playlist runs from 1 to 3 and starts on 3, its top end, so the first NextMusic has
        // to wrap round.
        HIFISystem hifi = Add<HIFISystem>("Hifi", ("minPlaylistIndex", 1), ("maxPlaylistIndex", 3), ("currentIndex", 3));
        Engine.Step(1);

        hifi.ToggleOn();
        // The private FMOD instance created by switching on is read by reflection, and the test
        // keeps this handle for the checks below.
        FMOD.Studio.EventInstance music = Get<FMOD.Studio.EventInstance>(hifi, "instance");
        music.getPlaybackState(out FMOD.Studio.PLAYBACK_STATE state);
        Assert.Equal(FMOD.Studio.PLAYBACK_STATE.PLAYING, state);
        Assert.Equal(3f, Param(music, "MusicPlaylist"));

        // Trace: Next from 3 wraps to 1, Previous from 1 wraps back to 3, and Previous from 3
        // steps down to 2.
        hifi.NextMusic();
        Assert.Equal(1f, Param(music, "MusicPlaylist"));
        hifi.PreviousMusic();
        Assert.Equal(3f, Param(music, "MusicPlaylist"));
        hifi.PreviousMusic();
        Assert.Equal(2f, Param(music, "MusicPlaylist"));

        // Switching off a second time releases the instance, so the handle the test still holds no
        // longer refers to a live one.
        hifi.ToggleOn();
        Assert.False(music.isValid());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SlideLaysThePlayerWhoGoesDownItFlat()
    {
        PlayerController player = Player();
        GameObject go = new GameObject("Slide");
        go.SetActive(false);
        Slide slide = go.AddComponent<Slide>();
        ColliderTriggerEvent trigger = Volume<ColliderTriggerEvent>(go, "Chute");
        Set(slide, "colliderTrigger", trigger);
        go.SetActive(true);
        Engine.Step(1);
        RagdollController ragdoll = player.GetPlayerCharacter().GetRagdollController();
        ragdoll.Wakeup(true); // back on their feet after the spawn
        // Here IsActiveRagdoll being true means that the character is up under its own control;
        // after the slide the test expects false, meaning laid flat.
        Assert.True(ragdoll.IsActiveRagdoll());

        // Entering the chute's trigger is enough on its own, since no step runs before the check.
        Engine.BeginContact(Body(player), trigger.GetComponent<Collider>());

        Assert.False(ragdoll.IsActiveRagdoll());
    }

    /// <summary>A swing hanging from its network parent: its seat (facing along +z) a metre below the pivot.</summary>
    static Swing Swing()
    {
        // The frame carries the StaticObject and is the swing's network parent, while the swing is
        // a child with its own rigidbody.
        GameObject frame = new GameObject("SwingFrame");
        frame.SetActive(false);
        frame.AddComponent<StaticObject>();
        GameObject go = Child(frame, "Swing", Vector3.zero).gameObject;
        go.AddComponent<Rigidbody>();
        Swing swing = go.AddComponent<Swing>();
        // The seat is one metre below the pivot at the swing's origin, and its exit is a further
        // metre back along -z.
        PlayerSeat seat = Child(go, "Seat", new Vector3(0f, -1f, 0f)).gameObject.AddComponent<PlayerSeat>();
        Set(seat, "seatExitTransform", Child(go, "Exit", new Vector3(0f, -1f, -1f)));
        // The ActionEnterExitInteract is read from the swing's object rather than added, so Swing
        // has to bring it; its private seat allocation is given the one seat.
        Set(Get<VehicleSeatAllocation>(go.GetComponent<ActionEnterExitInteract>(), "seatAllocation"), "playerSeats", new[] { seat });
        frame.SetActive(true);
        Engine.Step(1);
        return swing;
    }

    [Theory]
    [InlineData(5f, true)]
    [InlineData(4.9f, false)]
    public void SwingIsPushedFromItsSeatByTheRidersInputAndThrowsARiderWhoLeavesItSwingingHard(float spin, bool thrown)
    {
        PlayerController player = Player();
        Swing swing = Swing();
        Rigidbody rigidbody = swing.GetComponent<Rigidbody>();
        ActionEnterExitInteract seat = swing.GetComponent<ActionEnterExitInteract>();

        seat.RequestEnter(player);
        // The rider pushes full forward on the Vertical axis of Rewired player 0 for three steps.
        Rewired.ReInput.players.GetPlayer(0).SetAxis("Vertical", 1f);
        Engine.Step(3);
        Assert.Same(player, seat.GetDriverController());
        Assert.True(rigidbody.velocity.z >= 10f); // 10 a step along the seat's forward
        Assert.True(rigidbody.angularVelocity.x < 0f); // pushed below its centre the seat swings forward

        // The input is released, then the swing's motion is replaced by a pure spin of -spin about
        // x, so the spin alone decides the throw.
        Rewired.ReInput.players.GetPlayer(0).SetAxis("Vertical", 0f);
        Engine.Step(3);
        rigidbody.velocity = Vector3.zero;
        rigidbody.angularVelocity = new Vector3(-spin, 0f, 0f);
        RagdollController ragdoll = player.GetPlayerCharacter().GetRagdollController();
        // The rider is stood up first, so a false IsActiveRagdoll after leaving can only come from
        // being thrown.
        ragdoll.Wakeup(true);
        seat.RequestExit(player);
        Engine.Step(1);
        // When thrown is true the ragdoll must be down (false); when it is false the rider must
        // still be up.
        Assert.Equal(thrown, !ragdoll.IsActiveRagdoll());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void SpongeTrampolineSquashesAndSplashesAsItBounces()
    {
        HawkNetworkManager.DefaultInstance.HostServer(4);
        // A ParticleManager is present so that the splash particle can be spawned.
        new GameObject("ParticleManager").AddComponent<ParticleManager>();
        GameObject go = new GameObject("Sponge");
        go.SetActive(false);
        go.AddComponent<Rigidbody>().isKinematic = true;
        BoxCollider bed = go.AddComponent<BoxCollider>();
        SpongeTrampoline sponge = go.AddComponent<SpongeTrampoline>();
        Animator animator = go.AddComponent<Animator>();
        GameObject splash = new GameObject("Splash");
        splash.AddComponent<ParticleSystem>();
        Set(sponge, "animator", animator);
        Set(sponge, "splashParticlePrefab", splash.AddComponent<BaseParticle>());
        Set(sponge, "splashParticleTransform", Child(go, "SplashPoint", Vector3.up));
        // The splash prefab is also registered as a resource named Splash; the later check finds
        // the spawned particle by a name that starts with Splash.
        Engine.AddResource("Splash", splash);
        go.SetActive(true);
        GameObject ball = new GameObject("Ball");
        ball.transform.position = Vector3.up;
        // The ball starts one above the sponge, falling at 5 a second onto the bed.
        ball.AddComponent<Rigidbody>().velocity = Vector3.down * 5f;
        Engine.Step(1);

        Engine.BeginContact(ball.AddComponent<SphereCollider>(), bed);

        // A fall of 5 downward is expected to come back as exactly 15 upward.
        Assert.Equal(15f, ball.GetComponent<Rigidbody>().velocity.y);
        Assert.True(Triggered(animator, "tBounce"));
        // SplashPoint sits one up from the sponge at the origin, so the splash is expected at
        // exactly (0, 1, 0).
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<BaseParticle>(), x => x.name.StartsWith("Splash") && x.transform.position == Vector3.up);
        Assert.Empty(exceptions);
    }

    /// <summary>A hidden thing whose anchor lies sunk 10 under the sea, raised by a button system of one button.</summary>
    static T Sunk<T>(out BundleButtonSystem buttons, out Transform anchor, out Renderer shown) where T : HawkNetworkBehaviour
    {
        // The button system is a separate object; the tests press it once with a new Guid, and
        // that single press is enough to raise the thing.
        buttons = new GameObject("Buttons").AddComponent<BundleButtonSystem>();
        GameObject go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        // The anchor starts at (3, -10, 4), 10 below the resting height of y = 0 that the rise
        // tests assert.
        anchor = Child(go, "Anchor", new Vector3(3f, -10f, 4f));
        anchor.gameObject.AddComponent<Rigidbody>();
        shown = anchor.gameObject.AddComponent<MeshRenderer>();
        Set(component, "anchorTransform", anchor);
        Set(component, "buttonSystem", buttons);
        // The anchor's own renderer is the one shown on unlock; it is checked hidden before the
        // press and shown after it.
        Set(component, "showRenderersOnUnlock", new[] { shown });
        go.SetActive(true);
        Engine.Step(1);
        return component;
    }

    [Fact]
    public void CrabIslandRisesOutOfTheSeaWhileTheCameraShakesOnceItsButtonIsPressed()
    {
        HostPlayer(0);
        CrabIsland island = Sunk<CrabIsland>(out BundleButtonSystem buttons, out Transform anchor, out Renderer shown);
        // The camera shake is set to last 4 seconds.
        Set(island, "cameraShake", new CameraShakeSettings { duration = 4f });
        Assert.False(shown.enabled);

        buttons.ButtonPressed(System.Guid.NewGuid());
        // Two seconds after the press the anchor is near y = -5, halfway up from -10, so the full
        // rise of 10 takes about 4 s, the length of the shake.
        Engine.Step(120);
        Assert.True(shown.enabled);
        Assert.InRange(anchor.position.y, -5.2f, -4.8f);
        // 130 more steps bring the total to just over 4 s, when the anchor must rest exactly at
        // the surface.
        Engine.Step(130);

        Assert.Equal(new Vector3(3f, 0f, 4f), anchor.position);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void CrabRisesInFiveSecondsThenDancesAndGivesEveryPlayerItsClothes()
    {
        PlayerController player = HostPlayer(0);
        GameObject hat = new GameObject("CrabHat");
        hat.SetActive(false);
        // The hat's GUID is set while the object is inactive, and the hat is then registered as a
        // resource for the reward to use.
        Set(hat.AddComponent<GUIDComponent>(), "guidString", "0c7a1c52-8a43-4e0b-b5a8-3f7e1d2c9b01");
        ClothingHat piece = hat.AddComponent<ClothingHat>();
        Engine.AddResource("CrabHat", hat);
        // A reward of one clothing piece is built and registered, so the crab's rewardClothes
        // refers to data that the game can find.
        RewardClothesData clothes = ScriptableObject.CreateInstance<RewardClothesData>();
        Set(clothes, "assetid", "0c7a1c52-8a43-4e0b-b5a8-3f7e1d2c9b02");
        Set(clothes, "clothingPieces", new ClothingPiece[] { piece });
        RewardScriptableObject rewards = ScriptableObject.CreateInstance<RewardScriptableObject>();
        Set(rewards, "rewardDatas", new RewardData[] { clothes });
        rewards.Register();
        CrabIslandCrab crab = Sunk<CrabIslandCrab>(out BundleButtonSystem buttons, out Transform anchor, out Renderer shown);
        Animator animator = crab.gameObject.AddComponent<Animator>();
        Set(crab, "animator", animator);
        Set(crab, "rewardClothes", clothes);

        buttons.ButtonPressed(System.Guid.NewGuid());
        // 2.5 s after the press the crab is halfway up at y ≈ -5, which fits a five-second rise,
        // and it is not dancing yet.
        Engine.Step(150);
        Assert.InRange(anchor.position.y, -5.2f, -4.8f);
        Assert.False(animator.GetBool("bDance"));
        // 160 more steps bring the total to about 5.2 s: the crab is fully risen and dancing, but
        // the clothes have not been given yet.
        Engine.Step(160);
        Assert.Equal(new Vector3(3f, 0f, 4f), anchor.position);
        Assert.True(animator.GetBool("bDance"));
        Assert.False(player.GetPlayerControllerUnlocker().IsClothingUnlocked(piece));
        // One more second passes before the host, the only player here, has the piece unlocked.
        Engine.Step(60);

        Assert.True(player.GetPlayerControllerUnlocker().IsClothingUnlocked(piece));
        Assert.Empty(exceptions);
    }

    /// <summary>A car (the traffic gives it its driver, the road AI): a driver's seat and two for passengers, the front axle steering, the rear driving.</summary>
    static GameObject TrafficCarPrefab(int seatCount = 3) => RegisteredPrefab("TrafficCar", car =>
    {
        // The car has a mass of 1200 and a 2 by 1.5 by 4 body box, with road movement, road input
        // and enter/exit interaction.
        car.AddComponent<Rigidbody>().mass = 1200f;
        car.AddComponent<BoxCollider>().size = new Vector3(2f, 1.5f, 4f);
        car.AddComponent<PlayerVehicleRoad>();
        PlayerVehicleRoadMovement movement = car.AddComponent<PlayerVehicleRoadMovement>();
        car.AddComponent<PlayerVehicleRoadInput>();
        ActionEnterExitInteract doors = car.AddComponent<ActionEnterExitInteract>();
        PlayerSeat[] seats = new PlayerSeat[seatCount];
        for (int i = 0; i < seats.Length; i++)
        {
            // Even seats sit on the left (-0.5) and odd seats on the right (0.5), moving back one
            // unit for each pair; C# integer division gives -1 / 2 = 0, so seats 0 and 1 are at z
            // = 0 and seat 2 is at z = -1.
            seats[i] = Child(car, "Seat " + i, new Vector3(i % 2 == 0 ? -0.5f : 0.5f, 0.5f, -i / 2)).gameObject.AddComponent<PlayerSeat>();
            // Each exit is 2 out on its seat's own side, level with that seat.
            Set(seats[i], "seatExitTransform", Child(car, "Exit " + i, new Vector3(i % 2 == 0 ? -2f : 2f, 0f, -i / 2)));
        }
        // Only seat 0 is the driver's seat; the others are for passengers.
        Set(seats[0], "bDriveMode", true);
        Set(Get<VehicleSeatAllocation>(doors, "seatAllocation"), "playerSeats", seats);
        WheelCollider Wheel(float x, float z)
        {
            // Each wheel collider gets a child named Visual, and it sits at the car's y = 0 at the
            // given x and z.
            WheelCollider wheel = Child(car, "Wheel", new Vector3(x, 0f, z)).gameObject.AddComponent<WheelCollider>();
            Child(wheel.gameObject, "Visual", Vector3.zero);
            return wheel;
        }
        // Axle 0 at the front (z = 1.5) steers, and axle 1 at the back (z = -1.5) drives and holds
        // the handbrake; Steer and Torque below read the left wheel of these two.
        Set(movement, "axleInfos", new List<AxleInfo>
        {
            new AxleInfo { leftWheel = Wheel(-1f, 1.5f), rightWheel = Wheel(1f, 1.5f), bSteering = true },
            new AxleInfo { leftWheel = Wheel(-1f, -1.5f), rightWheel = Wheel(1f, -1.5f), bMotor = true, bHandbrake = true },
        });
    });

    /// <summary>A road of nodes through the points, each facing the next.</summary>
    static RoadNode[] Road(string name, params Vector3[] points)
    {
        GameObject road = new GameObject(name);
        road.SetActive(false);
        road.AddComponent<Road>();
        // Each node is a child of the road placed at its point, and the nodes are numbered in
        // order.
        RoadNode[] nodes = points.Select((p, i) =>
        {
            RoadNode node = Child(road, "Node " + i, p).gameObject.AddComponent<RoadNode>();
            return node;
        }).ToArray();
        // Each node is linked to the one after it, which leaves the last node with no next.
        for (int i = 0; i + 1 < nodes.Length; i++)
            nodes[i].SetNextNode(nodes[i + 1]);
        // The last node has nothing to face, so it copies the rotation of the node before it; a
        // road of one node keeps its default rotation.
        if (nodes.Length > 1)
            nodes[nodes.Length - 1].transform.rotation = nodes[nodes.Length - 2].transform.rotation;
        // The road is activated only once all its nodes exist and are linked.
        road.SetActive(true);
        return nodes;
    }

    /// <summary>The island's traffic: the manager with the car as its one generic vehicle.</summary>
    static TrafficManager Traffic(GameObject carPrefab, int maxTrafficCount)
    {
        VehiclesScriptableObject vehicles = ScriptableObject.CreateInstance<VehiclesScriptableObject>();
        // The car prefab's PlayerVehicle is the only generic vehicle, so every car the manager
        // spawns is this prefab.
        Set(vehicles, "vehiclePrefabs", new[] { carPrefab.GetComponent<PlayerVehicle>() });
        // maxTrafficCount limits how many traffic cars the manager holds at once.
        return Add<TrafficManager>("TrafficManager", ("genericVehiclesData", vehicles), ("maxTrafficCount", maxTrafficCount));
    }

    /// <summary>
    /// These read the left wheel of the front axle for the steer angle and of the rear axle for the
    /// motor torque.
    /// </summary>
    static float Steer(PlayerVehicle car) => ((PlayerVehicleRoadMovement)car.GetVehicleMovementBase()).GetAxleInfos()[0].leftWheel.steerAngle;
    static float Torque(PlayerVehicle car) => ((PlayerVehicleRoadMovement)car.GetVehicleMovementBase()).GetAxleInfos()[1].leftWheel.motorTorque;

    [Fact]
    public void TrafficSpawnsOutOfThePlayersSightOnTheRoadAndDrivesOnToTheNextNodeAndTheOneAfter()
    {
        PlayerController player = Player();
        GameObject carPrefab = TrafficCarPrefab();
        Traffic(carPrefab, 1);
        // The road runs north past the player (who stands at the origin), then turns east: only its nodes 80 to
        // 200 away are out of sight yet near enough.
        RoadNode[] road = Road("Road", new Vector3(10f, 0f, 20f), new Vector3(10f, 0f, 120f), new Vector3(10f, 0f, 240f), new Vector3(60f, 0f, 240f));
        // A second and a half of steps lets the manager spawn its one car.
        Engine.Step(90);

        PlayerVehicle car = UnityEngine.Object.FindObjectsOfType<PlayerVehicleRoad>().Single();
        // Trace of the distances from the player at the origin: road[0] is about 22 away, road[1]
        // exactly 120, road[2] about 240 and road[3] about 247, so the car can only appear at
        // road[1].
        Assert.Equal(road[1].transform.position, car.transform.position);
        // A yaw of 0 faces +z, toward road[2], the next node.
        Assert.Equal(0f, car.transform.rotation.eulerAngles.y, 3);
        Assert.Equal(900f, Math.Abs(Torque(car))); // full throttle
        // While the next node is straight ahead, the front wheels stay straight.
        Assert.Equal(0f, Steer(car), 3);

        car.transform.position = new Vector3(10f, 0f, 236f); // arrived at the turn: it steers right for the next
        // Three steps at z = 236, 4 short of road[2], let the AI move on to road[3], which lies
        // east, so the steer angle turns positive.
        Engine.Step(3);
        Assert.True(Steer(car) > 0f);
        Assert.Empty(exceptions);
    }

    /// <summary>A traffic light: the three lamps, each lit with its own material.</summary>
    static TrafficLight Light(string name, out Material red, out Material green, out MeshRenderer redLamp, out MeshRenderer greenLamp)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        TrafficLight light = go.AddComponent<TrafficLight>();
        // Only the red and green materials and lamps go back to the caller; the yellow and default
        // slots get throwaway materials.
        red = new Material((Shader)null);
        green = new Material((Shader)null);
        redLamp = Child(go, "Red", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
        greenLamp = Child(go, "Green", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
        Set(light, "redLightMaterial", red);
        Set(light, "greenLightMaterial", green);
        Set(light, "defaultMaterial", new Material((Shader)null));
        Set(light, "yellowLightMaterial", new Material((Shader)null));
        Set(light, "redLightRenderer", redLamp);
        Set(light, "greenLightRenderer", greenLamp);
        Set(light, "yellowLightRenderer", Child(go, "Yellow", Vector3.zero).gameObject.AddComponent<MeshRenderer>());
        go.SetActive(true);
        return light;
    }

    [Fact]
    public void CarWaitsAtTheRedLightOfTheJunctionAndDrivesOnOnceItsApproachTurnsGreen()
    {
        PlayerController player = Player();
        GameObject carPrefab = TrafficCarPrefab();
        // A maximum of 0 stops the manager from spawning any car; the only car in this test is
        // spawned by hand below.
        TrafficManager traffic = Traffic(carPrefab, 0);
        // The lane ends at the junction 90 north of the player; across it the road goes on east.
        RoadNode[] lane = Road("Lane", new Vector3(0f, 0f, 90f));
        RoadNode[] across = Road("Across", new Vector3(30f, 0f, 90f), new Vector3(200f, 0f, 90f));
        GameObject stopLine = new GameObject("StopLine");
        stopLine.SetActive(false);
        // The junction's start node sits at z = 100, just past the lane's single node at z = 90.
        stopLine.transform.position = new Vector3(0f, 0f, 100f);
        RoadJunctionNodeStart start = stopLine.AddComponent<RoadJunctionNodeStart>();
        // From this start node the junction offers one road onward, the Across road.
        Set(start, "potentialRoads", new[] { across[0].GetParentRoad() });
        stopLine.SetActive(true);
        // The lane leads into the junction through its start node.
        lane[0].SetNextNode(start);
        TrafficLight light = Light("TrafficLight", out Material red, out Material green, out MeshRenderer redLamp, out MeshRenderer greenLamp);
        GameObject junctionObject = new GameObject("Junction");
        junctionObject.SetActive(false);
        Junction junction = junctionObject.AddComponent<Junction>();
        // The junction has one approach, with one start node and one traffic light.
        JunctionRoad approach = new JunctionRoad { startNodes = new[] { start }, trafficLights = new[] { light } };
        Set(junction, "junctionRoadsStart", new[] { approach });
        junctionObject.SetActive(true);
        PlayerVehicle car = null;
        // The car appears at z = 99, one short of the junction start, facing +z, and is then given
        // a road AI that heads for that start node.
        NetworkPrefab.SpawnNetworkPrefab(carPrefab, x => car = (PlayerVehicle)x, new Vector3(0f, 0f, 99f), Quaternion.identity);
        car.gameObject.AddComponent<PlayerVehicleRoadAI>().SetTargetNode(start);
        // One second of steps lets the junction and the car settle before the checks.
        Engine.Step(60);

        // Every approach starts red; the cycle turns it yellow at 15 s, then red again and yellow while the lanes
        // change, and green at 19 s.
        Assert.Same(red, redLamp.sharedMaterial);
        // While the approach is red, across[0] refuses the move, and the rear wheel's brake torque
        // shows that the car is held.
        Assert.False(across[0].CanMoveToNode());
        Assert.True(((PlayerVehicleRoadMovement)car.GetVehicleMovementBase()).GetAxleInfos()[1].leftWheel.brakeTorque > 0f);
        Engine.Step(1020); // to 18 s
        // At 18 s the light is not yet green, and the car still points straight ahead.
        Assert.NotSame(green, greenLamp.sharedMaterial);
        Assert.Equal(0f, Steer(car), 3);

        Engine.Step(90); // to 19.5 s
        Assert.Same(green, greenLamp.sharedMaterial);
        Assert.NotSame(red, redLamp.sharedMaterial);
        // Once green, across[0] accepts the move.
        Assert.True(across[0].CanMoveToNode());
        Assert.True(Steer(car) > 0f); // away to the east
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TrafficCarComesWithItsNpcAtTheWheelWhoMovesOverWhenThePlayerTakesItAndTheCarLeavesTheTraffic()
    {
        PlayerController player = Player();
        // Two seats: seat 0 for the driver and seat 1 for a passenger, side by side at z = 0.
        GameObject carPrefab = TrafficCarPrefab(seatCount: 2);
        TrafficManager traffic = Traffic(carPrefab, 1);
        Road("Road", new Vector3(0f, 0f, 100f), new Vector3(0f, 0f, 300f));
        Engine.Step(90);
        PlayerVehicle car = UnityEngine.Object.FindObjectsOfType<PlayerVehicleRoad>().Single();
        ActionEnterExitInteract doors = car.GetComponent<ActionEnterExitInteract>();
        PlayerNPCVehicle npc = UnityEngine.Object.FindObjectsOfType<PlayerNPCVehicle>().Single();
        Animator animator = npc.GetComponentInChildren<Animator>();

        // The NPC sits in seat 0 with its position half a unit below the seat's transform.
        Assert.Same(doors.GetSeat(0), npc.GetActiveSeat());
        Assert.Equal(doors.GetSeat(0).transform.position - new Vector3(0f, 0.5f, 0f), npc.transform.position);
        Assert.True(animator.GetBool("bDrive") && animator.GetBool("bSitdown"));
        // A car with its NPC driver counts toward the traffic.
        Assert.Equal(1, traffic.GetTrafficCount());

        doors.RequestEnter(player);
        // Two steps are enough for the player to take the wheel and for the NPC to move over.
        Engine.Step(2);

        Assert.Same(player, car.GetDriverPlayerController());
        Assert.Same(doors.GetSeat(1), npc.GetActiveSeat());
        // In seat 1 the NPC keeps the same half-unit offset below the seat, but its drive
        // animation is off, and the car no longer counts as traffic.
        Assert.Equal(doors.GetSeat(1).transform.position - new Vector3(0f, 0.5f, 0f), npc.transform.position);
        Assert.False(animator.GetBool("bDrive"));
        Assert.Equal(0, traffic.GetTrafficCount());
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// The player bumps a traffic car from its right with their own car: one bump in ten enrages its driver, who
    /// chases the player's car honking, until the player bumps it again two seconds later.
    /// </summary>
    [Fact]
    public void BumpedTrafficCarSometimesChasesThePlayersCarHonkingUntilBumpedAgain()
    {
        PlayerController player = Player();
        GameObject carPrefab = TrafficCarPrefab();
        Traffic(carPrefab, 1);
        Road("Road", new Vector3(0f, 0f, 100f), new Vector3(0f, 0f, 300f));
        // 2.5 s of steps lets the traffic car spawn at road[0], (0, 0, 100).
        Engine.Step(150);
        PlayerVehicleRoad car = UnityEngine.Object.FindObjectsOfType<PlayerVehicleRoad>().Single();
        PlayerVehicle playersCar = null;
        // The player's own car comes from the same prefab and stands 20 to the east and 10 further
        // along, then the player gets in to drive it.
        NetworkPrefab.SpawnNetworkPrefab(carPrefab, x => playersCar = (PlayerVehicle)x, new Vector3(20f, 0f, 110f), Quaternion.identity);
        Engine.Step(1);
        playersCar.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(2);
        var horn = new List<bool>();
        // Every horn change is recorded so the test can see both the on and the off states.
        car.onHornStateChanged.AddCallback(on => horn.Add(on));
        Collider body = car.GetComponent<Collider>(), playersBody = playersCar.GetComponent<Collider>();
        Assert.Equal(0f, Steer(car), 3);

        // Seeding Unity's random generator makes the one-in-ten outcome land on the same bump
        // every run.
        UnityEngine.Random.InitState(7);
        int bumps = 0;
        // The loop stops once the player's car carries a RoadNode, which the next check expects
        // after 2 to 60 bumps; 200 is an upper bound so the loop always ends.
        for (; bumps < 200 && !playersCar.GetComponent<RoadNode>(); bumps++)
        {
            Engine.BeginContact(body, playersBody);
            Engine.EndContact(body, playersBody);
        }
        Assert.InRange(bumps, 2, 60);
        // One second later the enraged driver is steering toward the player's car.
        Engine.Step(60);
        Assert.True(Steer(car) > 0f); // after the player's car
        Engine.BeginContact(body, playersBody); // too soon to calm it
        Engine.EndContact(body, playersBody);
        // Another second on, the driver is still chasing, and the horn has been recorded both on
        // and off.
        Engine.Step(60);
        Assert.True(Steer(car) > 0f);
        Assert.Contains(true, horn);
        Assert.Contains(false, horn);

        // This bump comes two seconds after the enraging one, so it calms the driver: the last
        // horn state is off and the steering returns to straight.
        Engine.BeginContact(body, playersBody);
        Engine.EndContact(body, playersBody);
        Engine.Step(3);
        Assert.False(horn[horn.Count - 1]);
        Assert.Equal(0f, Steer(car), 3); // back on the road
        Assert.Empty(exceptions);
    }

    static PlayerCharacterSpawnPoint SpawnPoint(Transform parent, Vector3 position)
    {
        GameObject go = new GameObject("SpawnPoint");
        // The point is parented first and then placed by world position, so where it ends up does
        // not depend on its parent.
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        return go.AddComponent<PlayerCharacterSpawnPoint>();
    }

    /// <summary>
    /// In the freemode world a player with no home of their own who falls under the map comes back at the bus stop
    /// closest to where they fell.
    /// </summary>
    [Fact]
    public void PlayerWhoFallsUnderTheMapComesBackAtTheClosestBusStop()
    {
        // Registers the prefabs that the freemode gamemode spawns, including its player
        // controller.
        Prefabs.Register();
        UnityEngine.Object.Destroy(HostPlayer(0).gameObject); // the freemode world's gamemode spawns its own
        Engine.Step(1);
        // The floor is larger here, 200 by 200, so both bus stops stand on it.
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(200f, 1f, 200f);
        // The undermap trigger is a thin 200 by 200 sheet, 50 below the floor.
        GameObject undermap = new GameObject("Undermap");
        undermap.SetActive(false);
        undermap.transform.position = new Vector3(0f, -50f, 0f);
        BoxCollider volume = undermap.AddComponent<BoxCollider>();
        volume.size = new Vector3(200f, 1f, 200f);
        volume.isTrigger = true;
        undermap.AddComponent<UndermapTrigger>();
        undermap.SetActive(true);
        // Two bus stops at x = 60 and x = -40, both at z = 10.
        foreach (float x in new[] { 60f, -40f })
        {
            GameObject busStop = new GameObject("BusStop");
            busStop.SetActive(false);
            busStop.transform.position = new Vector3(x, 0f, 10f);
            busStop.AddComponent<BusStop>();
            SpawnPoint(busStop.transform, new Vector3(x, 0f, 12f)); // the shelter's pavement
            busStop.SetActive(true);
        }
        // The start spawn point is at the origin and has no parent.
        Add<FreemodeGamemode>("FreemodeGamemode", ("playerStartSpawnPoint", SpawnPoint(null, Vector3.zero)),
            ("playerControllerPrefab", Prefabs.FreemodePlayerController));
        // Half a second of steps lets the gamemode spawn the local player's character.
        Engine.Step(30);
        PlayerController player = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
        PlayerCharacter fallen = player.GetPlayerCharacter();
        // Trace: from x = -20 the stop at -40 is about 20 away across the ground and the one at 60
        // is about 80 away, so the stop at -40 is closest.
        fallen.SetPlayerPosition(new Vector3(-20f, -50f, 0f));

        // The fallen character's body touching the undermap sheet is what starts the respawn.
        Engine.BeginContact(fallen.GetPlayerBody().GetComponent<Collider>(), volume);
        Engine.Step(5);

        // The old character has been destroyed (a destroyed Unity object tests false), and the
        // controller now has a new one.
        Assert.False(fallen);
        Vector3 feet = player.GetPlayerCharacter().GetCenterFeetPosition();
        // The new character's feet are expected on the chosen stop's spawn point at (-40, 0, 12).
        Assert.True((feet - new Vector3(-40f, 0f, 12f)).magnitude < 1e-3f, feet.ToString());
        Assert.Empty(exceptions);
    }

    static RollerCoasterNode CoasterNode(Vector3 position)
    {
        // The node is created active and then moved; the caller links the nodes afterwards.
        RollerCoasterNode node = new GameObject("CoasterNode").AddComponent<RollerCoasterNode>();
        node.transform.position = position;
        return node;
    }

    /// <summary>
    /// A roller coaster round a square of 10 (its nodes at normal speed, 5 a second), its one cart waiting at the
    /// station's start node: the ride leaves once a rider has sat in the cart for a second and a half, runs round and
    /// stops back at the start.
    /// </summary>
    [Fact]
    public void RollerCoasterSetsOffWithItsRiderGoesRoundTheTrackAndStopsBackAtTheStation()
    {
        PlayerController player = Player();
        RollerCoasterNode start = CoasterNode(new Vector3(0f, 5f, 0f));
        RollerCoasterNode[] track = { start, CoasterNode(new Vector3(0f, 5f, 10f)), CoasterNode(new Vector3(10f, 5f, 10f)), CoasterNode(new Vector3(10f, 5f, 0f)) };
        // The modulo links the last node back to the first, which closes the square into a loop.
        for (int i = 0; i < track.Length; i++)
            track[i].SetNextNode(track[(i + 1) % track.Length]);
        GameObject station = new GameObject("Station");
        station.SetActive(false);
        station.transform.position = new Vector3(0f, 5f, 0f);
        // The station is a box at the start node's position, carrying the ride that knows where
        // the loop begins.
        station.AddComponent<BoxCollider>();
        Set(station.AddComponent<RollerCoasterRide>(), "startNode", start);
        station.SetActive(true);
        GameObject go = new GameObject("Carts");
        go.SetActive(false);
        go.transform.position = new Vector3(0f, 5f, 0f);
        RollerCoasterCarts carts = go.AddComponent<RollerCoasterCarts>();
        GameObject cartObject = Child(go, "Cart", Vector3.zero).gameObject;
        Rigidbody cart = cartObject.AddComponent<Rigidbody>();
        ActionEnterExitInteract seat = cartObject.AddComponent<ActionEnterExitInteract>();
        PlayerSeat playerSeat = Child(cartObject, "Seat", Vector3.up).gameObject.AddComponent<PlayerSeat>();
        // The exit is 2 to the left of the cart.
        Set(playerSeat, "seatExitTransform", Child(go, "Exit", new Vector3(-2f, 0f, 0f)));
        Set(Get<VehicleSeatAllocation>(seat, "seatAllocation"), "playerSeats", new[] { playerSeat });
        Set(carts, "cartRigidbodies", new[] { cart });
        go.SetActive(true);
        // Two seconds with nobody aboard must leave the cart exactly at the start.
        Engine.Step(120);
        Assert.Equal(new Vector3(0f, 5f, 0f), cart.position); // nobody aboard

        seat.RequestEnter(player);
        var positions = new List<Vector3>();
        // The cart's position is sampled once a second for 16 seconds after boarding.
        for (int seconds = 0; seconds < 16; seconds++)
        {
            Engine.Step(60);
            positions.Add(cart.position);
        }

        Assert.True((positions[1] - start.transform.position).magnitude < 0.01f); // it first settles at the start
        // At 5 a second each side of 10 takes 2 s, so some one-second sample catches the cart near
        // the middle of the far side at x ≈ 5.
        Assert.Contains(positions, p => p.z > 9.5f && p.x > 4f && p.x < 6f); // along the far side
        Assert.Contains(positions, p => p.x > 9.5f && p.z < 6f && p.z > 4f); // and down the last
        // The first sample from index 4 on that equals the one before it marks where the cart
        // stopped.
        int rest = Enumerable.Range(4, positions.Count - 4).First(i => positions[i] == positions[i - 1]);
        Assert.True((positions[rest] - start.transform.position).magnitude <= 0.5f); // back at the station
        Assert.NotEqual(positions[rest], positions[rest + 2]); // and off again with its rider still aboard
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// Nodes lie along x at y = z = 0 and are built inactive; each test activates them once the
    /// whole chain is linked.
    /// </summary>
    private static NPCNavigationNode Node(string name, float x, NPCNavigationNode next)
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = new Vector3(x, 0f, 0f);
        NPCNavigationNode node = go.AddComponent<NPCNavigationNode>();
        Set(node, "nextNode", next);
        return node;
    }

    /// <summary>An inactive NPC that walks from start at 2 m/s once activated.</summary>
    private static GameObject Npc(NPCNavigationNode start)
    {
        // Networking is switched to offline before the NPC is built.
        HawkNetworkManager.DefaultInstance.Offline();
        GameObject npc = new GameObject("NPC");
        npc.SetActive(false);
        npc.AddComponent<Animator>();
        npc.AddComponent<PlayerNPCController>();
        PlayerNPCNavigation navigation = npc.AddComponent<PlayerNPCNavigation>();
        Set(navigation, "startNode", start);
        // The movement speed is 2 units a second, which the timing checks below depend on.
        Set(navigation, "movementSpeed", 2f);
        return npc;
    }

    [Fact]
    public void NpcWalksItsNodesWaitsInThePoseOfAWaitNodeAndTurnsBackAtTheEnd()
    {
        NPCNavigationNode end = Node("End", 2f, null);
        NPCNavigationNode middle = Node("Middle", 1f, end);
        NPCNavigationNode start = Node("Start", 0f, middle);
        NPCAnimation wave = new NPCAnimation { bWave = true };
        // The middle node makes the NPC wait 1 s on arrival, in a wave pose.
        Set(middle.gameObject.AddComponent<NPCNavigationWait>(), "waitData", new[] { new NPCNavigationWaitData { npcAnimation = wave, arriveWaitTime = 1f } });

        GameObject npc = Npc(start);
        Animator animator = npc.GetComponent<Animator>();
        // The nodes are activated before the NPC, so the whole route exists when it starts
        // walking.
        foreach (NPCNavigationNode node in new[] { start, middle, end })
        {
            node.gameObject.SetActive(true);
        }
        npc.SetActive(true);

        // 15 steps is 0.25 s at 2 a second, so x ≈ 0.5.
        Engine.Step(15);
        Assert.InRange(npc.transform.position.x, 0.3f, 0.7f);
        Assert.True(animator.GetBool("bWalking"));

        // After 0.75 s the NPC would be past 1 at full speed, but it stopped at the middle node at
        // about 0.5 s, and it waves there.
        Engine.Step(30);
        Assert.InRange(npc.transform.position.x, 0.9f, 1f);
        Assert.True(animator.GetBool("bWave"));
        Assert.False(animator.GetBool("bWalking"));

        // At 1.25 s it is still inside the one-second wait, which began at about 0.5 s.
        Engine.Step(30);
        Assert.InRange(npc.transform.position.x, 0.9f, 1f);

        // At 2 s: it left the middle at about 1.5 s, and 0.5 s more at 2 a second brings it to the
        // end at x = 2.
        Engine.Step(45);
        Assert.InRange(npc.transform.position.x, 1.9f, 2f);
        // A quarter second later it is walking back at 2 a second, so x ≈ 1.5.
        Engine.Step(15);
        Assert.InRange(npc.transform.position.x, 1.3f, 1.7f);
        Assert.True(animator.GetBool("bWalking"));
    }

    [Fact]
    public void NpcStandsStillWhileItTalksAndWalksOnOnceItsLineIsRead()
    {
        NPCNavigationNode end = Node("End", 10f, null);
        NPCNavigationNode start = Node("Start", 0f, end);
        GameObject npc = Npc(start);
        PlayerNPCDialog talk = npc.AddComponent<PlayerNPCDialog>();
        GameObject bubble = new GameObject("Dialog");
        bubble.transform.SetParent(npc.transform);
        Transform canvas = new GameObject("Canvas").AddComponent<Canvas>().transform;
        canvas.SetParent(bubble.transform);
        Set(bubble.AddComponent<NPCDialog>(), "speechBubbleTransform", canvas);
        end.gameObject.SetActive(true);
        start.gameObject.SetActive(true);
        npc.SetActive(true);

        Engine.Step(15);
        // The NPC has been walking for a quarter second when it starts a single line of dialog.
        talk.PlayDialog(new[] { new NPCDialogLineData { text = "Hello" } });
        Engine.Step(1);
        // The position is taken one step after the dialog starts, once the NPC has stopped.
        float x = npc.transform.position.x;
        // Three seconds of talking must leave x exactly unchanged.
        Engine.Step(180);
        Assert.Equal(x, npc.transform.position.x);
        Assert.False(npc.GetComponent<Animator>().GetBool("bWalking"));

        // Two seconds later the line has ended and the NPC has walked more than half a unit on.
        Engine.Step(120);
        Assert.False(talk.IsPlayingDialog());
        Assert.True(npc.transform.position.x > x + 0.5f);
    }

    const string PenGuid = "9b7e2d1c-4a3f-4e8b-a6d5-1c2b3a4f5e60";

    /// <summary>
    /// A pen of open grass (baked for walking) with its two nodes 10 either side of its middle, and a hen in the middle
    /// that wanders between the pen's nodes.
    /// </summary>
    static Animal Hen(out Collider pen, out Animator animator, out PlayerController player)
    {
        player = Player();
        // The walkable area is baked over a 60 by 60 square round the origin, which covers the
        // whole pen.
        Engine.BakeNavMesh(new Bounds(Vector3.zero, new Vector3(60f, 2f, 60f)));
        GameObject area = new GameObject("Pen");
        area.SetActive(false);
        NodeNavigationArea navigation = area.AddComponent<NodeNavigationArea>();
        // The GUIDComponent is read rather than added, so NodeNavigationArea has to bring it; the
        // hen's AI finds its pen through this string.
        Set(area.GetComponent<GUIDComponent>(), "guidString", PenGuid);
        // The two nodes are 10 either side of the middle along x.
        Set(navigation, "nodes", new List<Transform> { Child(area, "Node", new Vector3(10f, 0f, 0f)), Child(area, "Node", new Vector3(-10f, 0f, 0f)) });
        // The trigger box is 40 by 4 by 40, so it holds both nodes and the food and player
        // positions that the tests use.
        pen = area.AddComponent<BoxCollider>();
        ((BoxCollider)pen).size = new Vector3(40f, 4f, 40f);
        pen.isTrigger = true;
        area.SetActive(true);
        GameObject go = new GameObject("Hen");
        go.SetActive(false);
        Animal hen = go.AddComponent<Animal>();
        animator = Child(go, "Body", Vector3.zero).gameObject.AddComponent<Animator>();
        Set(go.AddComponent<AnimalNavigationNodeAi>(), "navigationAreaGUID", PenGuid);
        go.SetActive(true);
        Engine.Step(1);
        return hen;
    }

    [Fact]
    public void HenWalksOverToANodeOfItsPenEveryFewSeconds()
    {
        Animal hen = Hen(out _, out Animator animator, out _);
        var speeds = new List<float>();
        var xs = new List<float>();
        // 40 samples, one every quarter second, cover 10 seconds.
        for (int i = 0; i < 40; i++)
        {
            Engine.Step(15);
            speeds.Add(animator.GetFloat("Speed"));
            xs.Add(hen.transform.position.x);
        }

        Assert.Contains(3.5f, speeds); // walking at its agent's speed
        Assert.Contains(0f, speeds.Skip(8)); // and standing at a node
        // Some sample must find the hen within 0.01 of x = 10 or x = -10, standing at one of the
        // nodes.
        Assert.Contains(xs, x => Math.Abs(Math.Abs(x) - 10f) < 0.01f);
        Assert.Empty(exceptions);
    }

    /// <summary>Grain thrown into the pen: the hen makes for it rather than for a node, and pecks it up.</summary>
    [Fact]
    public void HenMakesForFoodThrownIntoItsPenAndEatsItUp()
    {
        Animal hen = Hen(out Collider pen, out Animator animator, out _);
        Set(hen.GetComponent<AnimalNavigationNodeAi>(), "eatPower", 25f);
        GameObject grain = new GameObject("Grain");
        grain.SetActive(false);
        // The grain lies at (0, 0, 8), straight along z from the hen in the middle.
        grain.transform.position = new Vector3(0f, 0f, 8f);
        grain.AddComponent<StaticObject>();
        grain.AddComponent<Rigidbody>();
        grain.AddComponent<Food>();
        Collider grainCollider = grain.AddComponent<SphereCollider>();
        grain.SetActive(true);
        // Two steps let the grain's components start before it enters the pen.
        Engine.Step(2);

        // The grain entering the pen's trigger is what makes the hen notice it.
        Engine.BeginContact(grainCollider, pen);
        bool pecked = false;
        // The loop steps one at a time for up to 10 s, or until the grain is deactivated, and
        // checks each step that the hen keeps to x = 0 on its straight path toward the grain.
        for (int i = 0; i < 600 && grain.activeSelf; i++)
        {
            Engine.Step(1);
            pecked |= animator.GetBool("bEat");
            Assert.Equal(0f, hen.transform.position.x, 3);
        }

        Assert.True(pecked);
        Assert.False(grain.activeSelf); // eaten in four pecks
        // The hen ends exactly where the grain lay.
        Assert.Equal(new Vector3(0f, 0f, 8f), hen.transform.position);
        Engine.Step(130); // the eaten grain goes two seconds later, and the hen stops pecking
        // By then the grain object has been destroyed, and a destroyed Unity object tests false.
        Assert.False(grain);
        Assert.False(animator.GetBool("bEat"));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HenWithNoFoodAboutFollowsAPlayerWhoComesIntoItsPen()
    {
        Animal hen = Hen(out Collider pen, out _, out PlayerController player);
        PlayerCharacter character = player.GetPlayerCharacter();
        // The player stands at (4, 0, -6), inside the pen, before entering its trigger.
        character.SetPlayerPosition(new Vector3(4f, 0f, -6f));
        Engine.BeginContact(Body(player), pen);

        // Ten seconds give the hen time to walk over.
        Engine.Step(600);

        Vector3 target = character.GetPlayerTransform().position;
        // The check is made on the ground plane because the player transform's height need not
        // match the hen's.
        Assert.True((new Vector3(target.x, 0f, target.z) - hen.transform.position).magnitude < 0.01f, hen.transform.position.ToString());
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// With the traffic at its limit, a car that every player has left more than 300 behind is taken off the road
    /// there and put back on a node out of sight ahead of them.
    /// </summary>
    [Fact]
    public void TrafficAtItsLimitBringsACarLeftFarBehindBackNearThePlayers()
    {
        PlayerController player = Player();
        TrafficManager traffic = Traffic(TrafficCarPrefab(), 1);
        // The nodes are at z = 100, 400 and 800 from the player at the origin, so only road[0]
        // lies close enough for a car to appear.
        RoadNode[] road = Road("Road", new Vector3(0f, 0f, 100f), new Vector3(0f, 0f, 400f), new Vector3(0f, 0f, 800f));
        Engine.Step(90);
        PlayerVehicle car = UnityEngine.Object.FindObjectsOfType<PlayerVehicleRoad>().Single();
        // The one car appears at road[0].
        Assert.Equal(road[0].transform.position, car.transform.position);

        car.transform.position = new Vector3(0f, 0f, 299f); // not yet far enough
        // Two seconds at 299 leave the car exactly where it was put.
        Engine.Step(120);
        Assert.Equal(new Vector3(0f, 0f, 299f), car.transform.position);
        // At 301 the car is more than 300 behind the player at the origin.
        car.transform.position = new Vector3(0f, 0f, 301f);
        Engine.Step(60);

        // One second later the car is back at road[0], the only node within spawn range; there is
        // still exactly one car, and the count is still 1.
        Assert.Equal(road[0].transform.position, car.transform.position);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<PlayerVehicleRoad>());
        Assert.Equal(1, traffic.GetTrafficCount());
        Assert.Empty(exceptions);
    }
}
