/*
 * Exercises the player's character end to end: each test builds a small scene, calls Play so the
 * freemode gamemode spawns the player controller and its character, then drives Rewired input or
 * engine contacts frame by frame and asserts on velocities, ragdoll state, seats, UI and respawns.
 * The constructor must run before Play because it loads the host and removes its controller,
 * leaving the gamemode to spawn a fresh one. Scene builders such as Seat, Volume and RespawnSystem
 * keep their objects inactive until every field is set. Each Engine.Step advances one frame; the
 * telescope test's two seconds over 120 steps give 60 frames a second, which the timing tests rely
 * on.
 */
using System.Linq;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The player's character in the freemode world: walking, turning and jumping through its input, going limp and
/// getting up, grabbing, entering and leaving seats, emotes and respawning.
/// </summary>
public class CharacterTests : GameTest
{
    /// <summary>
    /// The spawn point sits 5 m along x on the floor's top face; seats, respawn systems and
    /// expected respawn positions are all placed relative to it.
    /// </summary>
    static readonly Vector3 SpawnPosition = new Vector3(5f, 0f, 0f);

    /// <summary>
    /// Both fields stay null until Play assigns them, so tests read them only after calling Play.
    /// </summary>
    PlayerController player;
    PlayerCharacter character;

    /// <summary>
    /// Input always goes to Rewired player 0, the only local player the tests drive.
    /// </summary>
    static Player Input => ReInput.players.GetPlayer(0);

    /// <summary>
    /// The host is up with its save loaded (behind the Steam check) and content loaded; the menu's player controller
    /// is gone, so the world's gamemode will spawn the player's own.
    /// </summary>
    public CharacterTests()
    {
        // Registers the prefabs before the character prefab is read and patched on the next line.
        Prefabs.Register();
        // The hips carry the body (only the limbs are pulled back to their pose when they stray).
        Set(CharacterPrefab().GetComponentInChildren<PlayerBody>(true).GetComponent<RagdollPart>(), "bParent", true);
        // After 60 steps (one second) the host has loaded; Destroy takes effect at the end of a
        // frame, so one more step is needed before the controller is really gone.
        PlayerController host = HostPlayer(0);
        Engine.Step(60);
        Object.Destroy(host.gameObject);
        Engine.Step(1);
    }

    /// <summary>
    /// The freemode world on a floor (with whatever the test has put in it), loaded a second after the start (the
    /// character's ground check waits half a second after the start): the world's gamemode spawns the host's player
    /// controller (the start's prefab) and, the save being loaded, its character standing on the spawn point (which
    /// faces the given heading).
    /// </summary>
    void Play(float spawnHeading = 0f)
    {
        // A 1 m thick slab centred at y -0.5 puts its top face at y 0, where the spawn point
        // stands.
        Floor(new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
        PlayerCharacterSpawnPoint spawnPoint = SpawnPoint("PlayerStartSpawnPoint", SpawnPosition);
        spawnPoint.transform.rotation = Quaternion.Euler(0f, spawnHeading, 0f);
        // The gamemode is added only after the spawn point exists, because both of its fields are
        // handed to it at creation.
        Add<FreemodeGamemode>("FreemodeGamemode", ("playerStartSpawnPoint", spawnPoint),
            ("playerControllerPrefab", Prefabs.FreemodePlayerController));
        // Thirty steps (half a second) give the gamemode time to spawn the controller and
        // character; only then can the first local controller and its character be read.
        Engine.Step(30);
        player = UnitySingleton<GameInstance>.Instance.GetFirstLocalPlayerController();
        character = player.GetPlayerCharacter();
    }

    /// <summary>
    /// Besides floors, this helper serves as any solid box: rails, walls and things to hit.
    /// </summary>
    static BoxCollider Floor(Vector3 position, Vector3 size)
    {
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.transform.position = position;
        floor.size = size;
        return floor;
    }

    static PlayerCharacterSpawnPoint SpawnPoint(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<PlayerCharacterSpawnPoint>();
    }

    /// <summary>
    /// Walk and slide speeds are read from the hip rigidbody because the hips carry the body.
    /// </summary>
    Vector3 HipVelocity => character.GetHipRigidbody().velocity;

    /// <summary>
    /// Vectors count as equal within a distance of 0.001, which absorbs float error from physics
    /// steps.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, was {actual}");

    /// <summary>Presses and releases a button, a few frames each.</summary>
    static void Press(string action)
    {
        // Three frames held and three released, so the input sees both the press and the release
        // before the next Press.
        Input.SetButton(action, true);
        Engine.Step(3);
        Input.SetButton(action, false);
        Engine.Step(3);
    }

    /// <summary>
    /// A seat x metres beside the spawn point as a scene holds it: a collider the interactor finds, the network
    /// behaviour T with its enter/exit action I, and one seat whose exit point is a metre in front of it.
    /// </summary>
    static I Seat<T, I>(string name, float x = 0.8f) where T : HawkNetworking.HawkNetworkBehaviour where I : ActionEnterExitInteract
    {
        // The object stays inactive while its parts are wired, so its behaviours first wake with
        // the seat allocation already set.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        // At the default x of 0.8 the seat is 0.8 m from the spawn point, within the interactor's
        // reach in these tests.
        go.transform.position = SpawnPosition + new Vector3(x, 0.25f, 0f);
        go.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.5f, 0.5f);
        go.AddComponent<T>();
        // Some behaviours T already add their action I, so one is added only when none is found.
        I action = go.GetComponent<I>() ?? go.AddComponent<I>();
        PlayerSeat seat = new GameObject("Seat").AddComponent<PlayerSeat>();
        seat.transform.SetParent(go.transform, false);
        // With the parent at y 0.25 the seat ends up at y 0.5 in the world.
        seat.transform.localPosition = new Vector3(0f, 0.25f, 0f);
        Transform exit = new GameObject("Exit").transform;
        exit.SetParent(go.transform, false);
        // The exit point lies one metre back along -z and 0.15 m below the parent, at y 0.1 in the
        // world.
        exit.localPosition = new Vector3(0f, -0.15f, -1f);
        Set(seat, "seatExitTransform", exit);
        VehicleSeatAllocation seats = new VehicleSeatAllocation();
        Set(seats, "playerSeats", new[] { seat });
        Set(action, "seatAllocation", seats);
        go.SetActive(true);
        return action;
    }

    /// <summary>A trigger volume (10 by 1 by 10 metres) at the position, with the behaviour T.</summary>
    static T Volume<T>(string name, Vector3 position) where T : Component
    {
        // Inactive while being built so the trigger and its behaviour wake together.
        GameObject go = new GameObject(name);
        go.SetActive(false);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(10f, 1f, 10f);
        box.isTrigger = true;
        T component = go.AddComponent<T>();
        go.SetActive(true);
        return component;
    }

    /// <summary>The character's body (its hips) enters the volume.</summary>
    void Enter(Component volume) =>
        Engine.BeginContact(character.GetPlayerBody().GetComponent<Collider>(), volume.GetComponent<Collider>());

    /// <summary>A respawn system's volume (around the spawn point) with one default option per spawn position.</summary>
    static RespawnSystem RespawnSystem(System.Type type, params Vector3[] spawns)
    {
        // The 10 by 4 by 10 trigger is centred on the spawn point, so the character starts inside
        // it; Enter still has to report the contact.
        GameObject go = new GameObject("RespawnSystem");
        go.SetActive(false);
        go.transform.position = SpawnPosition;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(10f, 4f, 10f);
        box.isTrigger = true;
        // The type is passed in so the same builder makes a plain RespawnSystem or a
        // RespawnSystemClosest.
        RespawnSystem system = (RespawnSystem)go.AddComponent(type);
        foreach (Vector3 spawn in spawns)
        {
            // Options are created in the order of the spawns given, which is the order they are
            // unlocked in the respawn test.
            DefaultRespawnOption option = new GameObject("Option").AddComponent<DefaultRespawnOption>();
            option.transform.SetParent(go.transform, false);
            // Each option's spawn point overrides the default one, which lets tests tell the
            // options apart by where the player respawns.
            Set(option, "overrideSpawnPoint", SpawnPoint("OptionSpawnPoint", spawn));
        }
        go.SetActive(true);
        return system;
    }

    /// <summary>Clicks the button as the pointer does.</summary>
    static void Click(Component parent, string label)
    {
        // Single throws unless exactly one button is named after the label plus " Button", so a
        // missing or duplicate wedge fails the test.
        Button button = parent.GetComponentsInChildren<Button>().Single(b => b.name == label + " Button");
        // The click is sent through the event system's pointer-click handler rather than calling
        // the button directly.
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Engine.Step(3);
    }

    /// <summary>
    /// Forward input gives 8 along z, backward -7, sideways 5 along x: each direction has its own
    /// full speed, and the hip velocity must match it exactly after ten frames.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 0f, 8f)]
    [InlineData(0f, -1f, 0f, -7f)]
    [InlineData(1f, 0f, 5f, 0f)]
    public void WalkInputDrivesTheHipAtTheSpeedOfItsDirection(float horizontal, float vertical, float x, float z)
    {
        Play();

        Input.SetAxis("Horizontal", horizontal);
        Input.SetAxis("Vertical", vertical);
        Engine.Step(10);

        Assert.Equal(new Vector3(x, 0f, z), HipVelocity);
        Assert.True(character.GetRagdollController().IsActiveRagdoll());
        // The walk animation blends by the speed (over the full speed of its direction) plus the input.
        Animator animator = character.GetPlayerCharacterAnimController().GetPlayerAnimator();
        // With full input in a direction the speed ratio is 1, so each blend parameter is 1 + 1 =
        // 2 times the input; for backward input zVelocity is -2.
        Assert.Equal(2f * horizontal, animator.GetFloat("xVelocity"), 3);
        Assert.Equal(2f * vertical, animator.GetFloat("zVelocity"), 3);
        Assert.Empty(exceptions);
    }

    /// <summary>On a slope (falling away towards +x) a walkable one is walked up as flat ground; one too steep to walk
    /// (over about 42 degrees) slides the walking character down it instead.</summary>
    [Theory]
    [InlineData(20f, 0f, 8f)]
    [InlineData(60f, 9.743f, 0f)]
    public void OnASlopeTooSteepToWalkTheWalkingCharacterSlidesDown(float angle, float x, float z)
    {
        // The ramp is rolled about z by minus the angle, so its surface falls away towards +x.
        BoxCollider ramp = new GameObject("Ramp").AddComponent<BoxCollider>();
        ramp.size = new Vector3(4f, 1f, 4f);
        ramp.transform.rotation = Quaternion.Euler(0f, 0f, -angle);
        // Moving the ramp half its thickness down along its own up axis, plus 0.05 m, puts its top
        // surface just above the spawn point.
        ramp.transform.position = SpawnPosition + new Vector3(0f, 0.05f, 0f) - ramp.transform.up * 0.5f;
        Play();

        // At 20 degrees the forward walk keeps its full 8 along z with no sideways drift; at 60
        // degrees forward input gives no z speed and the body moves along +x down the slope.
        Input.SetAxis("Vertical", 1f);
        Engine.Step(10);

        Near(new Vector3(x, 0f, z), HipVelocity);
        Assert.Empty(exceptions);
    }

    /// <summary>A conveyor belt carries the whole body standing on it; walking on it adds the belt's speed.</summary>
    [Theory]
    [InlineData(0f, 2f)]
    [InlineData(1f, 10f)]
    public void AConveyorBeltCarriesTheCharacterStandingOnIt(float vertical, float z)
    {
        GameObject belt = new GameObject("Belt");
        belt.SetActive(false);
        // The belt's 1 m thick box centred 0.45 m below the spawn point has its top 0.05 m above
        // the floor, so the character stands on it.
        belt.transform.position = SpawnPosition + new Vector3(0f, -0.45f, 0f);
        // The kinematic rigidbody keeps the belt in place while it moves whatever stands on it.
        belt.AddComponent<Rigidbody>().isKinematic = true;
        belt.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 2f);
        belt.AddComponent<ConveyorBeltPlatform>();
        belt.SetActive(true);
        Play();

        Input.SetAxis("Vertical", vertical);
        Engine.Step(10);

        // Standing still the body moves at the belt's 2 along z; walking forward adds the walk
        // speed of 8, giving 10.
        Near(new Vector3(0f, 0f, z), HipVelocity);
        // Only when standing still does every ragdoll part move at the belt's speed; while walking
        // only the hips are checked.
        if (vertical == 0f)
            Assert.All(character.GetPlayerBody().GetRagdollParts(), part => Near(new Vector3(0f, 0f, z), part.GetRigidbody().velocity));
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheCharacterSpawnsFacingLikeItsSpawnPointWithTheCameraBehindAndWalksThatWay()
    {
        // A spawn heading of 90 degrees faces +x, so forward input must drive the hips at 8 along
        // x instead of z.
        Play(90f);
        CameraFocusPlayerCharacter focus = (CameraFocusPlayerCharacter)character.GetCameraFocus();

        Input.SetAxis("Vertical", 1f);
        Engine.Step(10);

        Assert.Equal(90f, focus.GetRotationAxis().y, 3);
        Near(new Vector3(8f, 0f, 0f), HipVelocity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TurningTheCameraTurnsTheCharactersHipsToItsHeading()
    {
        Play();
        CameraFocusPlayerCharacter focus = (CameraFocusPlayerCharacter)character.GetCameraFocus();

        // Ten frames of look input turn the camera; the next ten with no input let the hips settle
        // on the new heading.
        Input.SetAxis("LookDeltaX", 1f);
        Engine.Step(10);
        Input.SetAxis("LookDeltaX", 0f);
        Engine.Step(10);

        float heading = focus.GetRotationAxis().y;
        Assert.True(heading > 10f);
        // The animated hips are found by name under the anim controller, and their local yaw must
        // equal the camera's heading to three decimals.
        Transform animHips = character.GetPlayerCharacterAnimController().transform.Find("Hips");
        Assert.Equal(heading, animHips.localEulerAngles.y, 3);
    }

    [Fact]
    public void JumpLaunchesAGroundedCharacterUpwards()
    {
        Play();
        // The ground check must already pass after Play's wait, since a jump needs a grounded
        // character.
        Assert.True(character.GetPlayerCharacterMovement().IsGrounded());

        Input.SetButton("Jump", true);
        // Two frames are enough for the hips to move up and for the ground check to be cleared.
        Engine.Step(2);

        Assert.True(HipVelocity.y > 0f);
        Assert.False(character.GetPlayerCharacterMovement().IsGrounded());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RagdollButtonMakesTheCharacterLimpAndJumpGetsItUpAfterTwoSecondsButJumpsASecondLater()
    {
        Play();
        RagdollController ragdoll = character.GetRagdollController();

        Input.SetButton("Ragdoll", true);
        // Two frames of the ragdoll button make the character limp; releasing it leaves it limp.
        Engine.Step(2);
        Input.SetButton("Ragdoll", false);
        Assert.False(ragdoll.IsActiveRagdoll());

        // Jump is held from here on, through the whole sequence.
        Input.SetButton("Jump", true);
        // At 115 frames (about 1.92 s) the body is still limp; by 130 frames (about 2.17 s) it has
        // got up.
        Engine.Step(115);
        Assert.False(ragdoll.IsActiveRagdoll());
        Engine.Step(15);
        Assert.True(ragdoll.IsActiveRagdoll());
        // Forty-five frames after getting up the held jump has still not launched the body.
        Engine.Step(45);
        Assert.Equal(0f, HipVelocity.y);
        // Fifteen more frames, 60 after getting up (one second), and the held jump finally lifts
        // the hips.
        Engine.Step(15);
        Assert.True(HipVelocity.y > 0f);
        Assert.Empty(exceptions);
    }

    /// <summary>
    /// A head hit at 25 knocks out, at 15 it does not, and at 25 against the rail the hand is
    /// holding it does not either.
    /// </summary>
    [Theory]
    [InlineData(25f, false, true)]
    [InlineData(15f, false, false)]
    [InlineData(25f, true, false)]
    public void AHardHitKnocksTheCharacterOutAndItsHandsLetGoButNotOnWhatTheyHold(float speed, bool bHittingHeld, bool bKnockedOut)
    {
        Play();
        RagdollHandJoint hand = character.GetPlayerBody().GetLeftHand();
        RagdollPart head = character.GetPlayerBody().GetHead();
        // Both positions are read before anything moves, so the rail and the hit box are placed
        // where the hand and head start.
        Vector3 handAt = hand.GetAnchorTransform().position, headAt = head.transform.position;
        // The rail held is either small, by the hand, or a bar reaching over the head too.
        BoxCollider rail = bHittingHeld ? Floor((handAt + headAt) / 2f, new Vector3(1.5f, 1f, 1f)) : Floor(handAt, new Vector3(0.1f, 0.1f, 0.1f));
        Input.SetButton("LeftArmGrab", true);
        // Five frames with grab held let the hand close on the rail before the hit.
        Engine.Step(5);
        Assert.True(hand.IsGrabbing());

        Collider hit = bHittingHeld ? rail : Floor(headAt, new Vector3(0.5f, 0.5f, 0.5f));
        // The speed is set directly on the head before the contact is begun, so the hit is judged
        // at that speed.
        head.GetRigidbody().velocity = new Vector3(0f, speed, 0f);
        Engine.BeginContact(head.GetComponent<Collider>(), hit);
        Engine.Step(1);

        // A knockout leaves the body no longer an active ragdoll and opens the hand; without a
        // knockout both stay as they were.
        Assert.Equal(bKnockedOut, character.GetRagdollController().IsKnockedout());
        Assert.Equal(!bKnockedOut, character.GetRagdollController().IsActiveRagdoll());
        Assert.Equal(!bKnockedOut, hand.IsGrabbing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void AKnockedOutCharacterGetsUpAfterTwoSecondsAndItsHandsGrabAgain()
    {
        Play();
        RagdollHandJoint hand = character.GetPlayerBody().GetLeftHand();
        RagdollPart head = character.GetPlayerBody().GetHead();
        Floor(hand.GetAnchorTransform().position, new Vector3(0.1f, 0.1f, 0.1f));
        Input.SetButton("LeftArmGrab", true);
        // Grab is held before the hit, so the hand is told to grab throughout the knockout; 30 is
        // above the speed that knocked out in the previous test.
        head.GetRigidbody().velocity = new Vector3(0f, 30f, 0f);
        Engine.BeginContact(head.GetComponent<Collider>(), Floor(head.transform.position, new Vector3(0.5f, 0.5f, 0.5f)));
        Engine.Step(1);
        Assert.True(character.GetRagdollController().IsKnockedout());

        Input.SetButton("Jump", true);
        // As with the ragdoll button, the body is still out at 115 frames but up by 130, with jump
        // held throughout.
        Engine.Step(115);
        Assert.True(character.GetRagdollController().IsKnockedout());
        // While knocked out the hand does not grab even though the button is held; once up, the
        // still-held button grabs again.
        Assert.False(hand.IsGrabbing());
        Engine.Step(15);

        Assert.False(character.GetRagdollController().IsKnockedout());
        Assert.True(character.GetRagdollController().IsActiveRagdoll());
        Assert.True(hand.IsGrabbing());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void GrabButtonHoldsWhatTheHandTouchesUntilItIsReleased()
    {
        Play();
        RagdollHandJoint hand = character.GetPlayerBody().GetRightHand();
        Rigidbody box = new GameObject("Box").AddComponent<Rigidbody>();
        box.gameObject.AddComponent<BoxCollider>();
        // A default box collider is 1 m on each side, so a box centred 0.5 m beyond the hand
        // anchor has its near face right at the anchor.
        box.transform.position = hand.GetAnchorTransform().position + new Vector3(0.5f, 0f, 0f);

        Input.SetButton("RightArmGrab", true);
        Engine.Step(5);
        Assert.True(hand.IsGrabbing());
        // The hand reports the very rigidbody it grabbed, and reports null again once released.
        Assert.Equal(box, hand.GetGrabbingObjectRigidbody());

        Input.SetButton("RightArmGrab", false);
        Engine.Step(5);
        Assert.False(hand.IsGrabbing());
        Assert.Null(hand.GetGrabbingObjectRigidbody());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void EasyGrabPullsAPointingHandTowardsAHandleThatComesWithinReachForHalfASecond()
    {
        Play();
        RagdollHandJoint hand = character.GetPlayerBody().GetRightHand();
        Rigidbody handBody = hand.GetComponent<Rigidbody>();
        Input.SetButton("RightArmGrab", true);
        // The grab button is held for three frames before the handle exists, so the hand is
        // already pointing when the handle appears.
        Engine.Step(3);

        GameObject handle = new GameObject("Handle");
        // The handle sits 0.6 m beyond the hand anchor, so the hand cannot reach it at once and
        // must be pulled.
        handle.transform.position = hand.GetAnchorTransform().position + new Vector3(0.6f, 0f, 0f);
        handle.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
        handle.AddComponent<GrabInteract>();
        handle.AddComponent<EasyPlayerGrab>();
        Engine.Step(2);
        // Two frames after the handle appears the hand is being pulled at 10 along x but has not
        // grabbed it yet.
        Assert.False(hand.IsGrabbing());
        Near(new Vector3(10f, 0f, 0f), handBody.velocity);

        // After 30 more frames (32 in all, over half a second) the pull stops, so velocity zeroed
        // by hand then stays zero for ten frames.
        Engine.Step(30);
        handBody.velocity = Vector3.zero;
        Engine.Step(10);
        Assert.Equal(Vector3.zero, handBody.velocity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void InteractNearAToiletSeatsThePlayerAndInteractAgainGetsThemUpAtItsExit()
    {
        ActionEnterExitInteract toilet = Seat<Toilet, ActionEnterExitInteract>("Toilet");
        Play();
        PlayerSeat seat = toilet.GetSeat(0);
        PlayerControllerInteractor interactor = player.GetPlayerControllerInteractor();
        // The notification is searched for including inactive children, since it may be hidden
        // when the test looks for it.
        UIPlayerBasedGameplayInteractNotification notification = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedGameplayInteractNotification>(true);
        // Standing next to the seat is enough for the prompt to show, before any button is
        // pressed.
        Assert.True(notification.IsShowing());
        Assert.Equal("Interact", notification.GetComponentInChildren<TextMeshProUGUI>().text);

        Press("ActionEnterExitInteract");
        Assert.False(notification.IsShowing());

        Assert.Same(toilet, interactor.GetEnteredAction());
        Assert.Same(player, toilet.GetDriverController());
        Assert.Same(player, seat.GetOccupier());
        Assert.True(toilet.GetComponent<Toilet>().enabled);
        Assert.False(character.GetPlayerCharacterInput().IsControlsEnabled());
        // The seated character's position is 0.2 m above the seat transform.
        Near(seat.transform.position + new Vector3(0f, 0.2f, 0f), character.GetPlayerPosition());

        // A second press of the same action leaves the seat.
        Press("ActionEnterExitInteract");

        Assert.Null(interactor.GetEnteredAction());
        Assert.Null(toilet.GetDriverController());
        Assert.False(seat.IsVehicleSeatOccupied());
        // The toilet behaviour is enabled while occupied and disabled again after the player
        // leaves.
        Assert.False(toilet.GetComponent<Toilet>().enabled);
        Assert.True(character.GetPlayerCharacterInput().IsControlsEnabled());
        // The feet end up on the exit point, a metre behind the seat.
        Near(seat.GetSeatExitTransform().position, character.GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void APlayerKilledOnASeatLeavesItFreeAndRespawns()
    {
        ActionEnterExitInteract toilet = Seat<Toilet, ActionEnterExitInteract>("Toilet");
        UndermapTrigger undermap = Volume<UndermapTrigger>("Undermap", new Vector3(0f, -50f, 0f));
        Play();
        Press("ActionEnterExitInteract");
        Assert.Same(player, toilet.GetDriverController());

        // The undermap contact kills the seated player; five frames later the seat is free and a
        // new character exists.
        Enter(undermap);
        Engine.Step(5);

        Assert.Null(toilet.GetDriverController());
        Assert.False(toilet.GetSeat(0).IsVehicleSeatOccupied());
        Assert.False(player.GetPlayerControllerInteractor().HasEnteredAction());
        // Assert.True on a Unity object uses its bool conversion, which is false once the object
        // is destroyed or missing.
        Assert.True(player.GetPlayerCharacter());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ABedTakesThePlayerInAndOutOfBed()
    {
        // StaticObject stands in the place of T because the bed's own action is the
        // BedActionEnterExitInteract added by Seat.
        BedActionEnterExitInteract bed = Seat<StaticObject, BedActionEnterExitInteract>("Bed");
        Play();

        Press("ActionEnterExitInteract");
        Assert.True(character.IsInBed());
        Assert.Same(player, bed.GetDriverController());

        Press("ActionEnterExitInteract");
        Assert.False(character.IsInBed());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void InteractSeatsThePlayerAtAnArcadeCabinetAndOnlyTheNextPressGetsThemUp()
    {
        ActionEnterExitInteract cabinet = Seat<ArcadeMachine, ActionEnterExitInteract>("ArcadeMachine");
        // The cabinet is given a game before Play, so it exists when the player sits down.
        Set(cabinet.GetComponent<ArcadeMachine>(), "game", cabinet.gameObject.AddComponent<TestArcadeMachineGame>());
        Play();
        // The cabinet's game runs a frame each 1/30 s of the clock.
        System.Action pressAndWait = () =>
        {
            Press("ActionEnterExitInteract");
            // Sleeping 50 ms lets more than 1/30 s (about 33 ms) of real time pass, so the
            // cabinet's game runs at least one frame before the next steps.
            System.Threading.Thread.Sleep(50);
            Engine.Step(2);
        };

        pressAndWait();
        Assert.Same(player, cabinet.GetDriverController());
        // While seated at the cabinet gameplay input is off, which is why only the next press of
        // the enter/exit action gets the player up.
        Assert.False(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());

        pressAndWait();
        Assert.Null(cabinet.GetDriverController());
        Assert.True(player.GetPlayerControllerInputManager().IsGameplayInputEnabled());
        Assert.True(character.GetPlayerCharacterInput().IsControlsEnabled());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ATelescopePannedAllTheWayStopsWhereTheEdgeOfItsWorldImageMeetsTheEdgeOfTheView()
    {
        ActionEnterExitInteract stand = Seat<Telescope, ActionEnterExitInteract>("Telescope");
        // Its canvas prefab: a 1280 by 720 view onto the world image (1920 by 1080, the view's default).
        GameObject view = new GameObject("Telescope-Canvas", typeof(RectTransform));
        view.SetActive(false);
        ((RectTransform)view.transform).sizeDelta = new Vector2(1280f, 720f);
        UIPlayerBasedEffectsTelescope telescopeView = view.AddComponent<UIPlayerBasedEffectsTelescope>();
        GameObject world = new GameObject("World", typeof(RectTransform));
        world.transform.SetParent(view.transform, false);
        Set(telescopeView, "worldObject", world.transform);
        // The canvas is registered as a resource under this path before the view wakes.
        Engine.AddResource("Prefabs/UI/Telescope-Canvas", view);
        view.SetActive(true);
        Set(stand.GetComponent<Telescope>(), "actionInteract", stand);
        // The field name is written as the Telescope component spells it; Set finds fields by this
        // exact string.
        Set(stand.GetComponent<Telescope>(), "telecopeCanvasPrefab", telescopeView);
        Play();
        Press("ActionEnterExitInteract");
        // The shown world is found in the player's UI, which holds the view taken from the canvas
        // prefab on entering.
        Transform shownWorld = player.GetPlayerBasedUI().GetComponentInChildren<UIPlayerBasedEffectsTelescope>().transform.Find("World");

        // Two seconds at full look input pan 2000 units each way, far past the image's edges (±320 by ±180 from its
        // centred start).
        Input.SetAxis("LookDeltaX", 1f);
        Input.SetAxis("LookDeltaY", -1f);
        Engine.Step(120);

        // The pan is clamped where the image's edge meets the view's edge: (1920 - 1280) / 2 = 320
        // along x and (1080 - 720) / 2 = 180 along y.
        Near(new Vector3(320f, -180f, 0f), shownWorld.localPosition);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void InteractEntersTheNearestSeat()
    {
        // The near seat is 0.5 m from the spawn point on the -x side and the far one 0.9 m away on
        // +x, so only distance decides.
        ActionEnterExitInteract near = Seat<Toilet, ActionEnterExitInteract>("Near", -0.5f);
        ActionEnterExitInteract far = Seat<Toilet, ActionEnterExitInteract>("Far", 0.9f);
        Play();

        Press("ActionEnterExitInteract");

        Assert.Same(player, near.GetDriverController());
        Assert.Null(far.GetDriverController());
        Assert.Empty(exceptions);
    }

    [Theory]
    [InlineData(19.5f, false)]
    [InlineData(20f, true)]
    public void LeavingASeatAtSpeedKnocksThePlayerOut(float speed, bool bKnockedOut)
    {
        Seat<Toilet, ActionEnterExitInteract>("Toilet");
        Play();
        Press("ActionEnterExitInteract");
        // Forty frames seated before the hips are given the leaving speed.
        Engine.Step(40);

        // The speed is set on the hips just before the exit press: 19.5 leaves the player standing
        // and 20 knocks them out.
        character.GetHipRigidbody().velocity = new Vector3(speed, 0f, 0f);
        Press("ActionEnterExitInteract");

        Assert.Null(player.GetPlayerControllerInteractor().GetEnteredAction());
        Assert.Equal(bKnockedOut, character.GetRagdollController().IsKnockedout());
    }

    [Fact]
    public void APlayerWhoseWayOutIsBlockedLeavesTheSeatTenMetresAboveIt()
    {
        ActionEnterExitInteract toilet = Seat<Toilet, ActionEnterExitInteract>("Toilet");
        // A thin wall (0.1 m deep along z) half a metre behind the seat stands between the seat
        // and its exit point a metre back.
        Floor(toilet.GetSeat(0).transform.position + new Vector3(0f, -0.2f, -0.5f), new Vector3(1f, 1f, 0.1f));
        Play();
        Press("ActionEnterExitInteract");

        Press("ActionEnterExitInteract");

        // With the way out blocked, the feet end up ten metres straight above the toilet's object
        // instead of at the exit point.
        Near(toilet.transform.position + Vector3.up * 10f, character.GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void InteractNearAShowerTurnsItOnAndAgainOff()
    {
        GameObject go = new GameObject("Shower");
        go.SetActive(false);
        go.transform.position = SpawnPosition + new Vector3(0.8f, 0.25f, 0f);
        // A default box collider of 1 m on each side is what the interactor finds next to the
        // spawn point.
        go.AddComponent<BoxCollider>();
        Shower shower = go.AddComponent<Shower>();
        GameObject water = new GameObject("Water");
        water.transform.SetParent(go.transform, false);
        water.AddComponent<ParticleSystem>();
        BaseParticle particle = water.AddComponent<BaseParticle>();
        // The shower's particle is wired while the object is still inactive, as with the seats.
        Set(shower, "showerParticle", particle);
        go.SetActive(true);
        Play();

        Press("ActionEnterExitInteract");
        Assert.True(particle.IsPlaying());
        // Turning the shower on enters no action, so the player stays free to press again and turn
        // it off.
        Assert.Null(player.GetPlayerControllerInteractor().GetEnteredAction());

        Press("ActionEnterExitInteract");
        Assert.False(particle.IsPlaying());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void FallingUnderTheMapKillsThePlayerWhoRespawnsAtTheSpawnPoint()
    {
        UndermapTrigger undermap = Volume<UndermapTrigger>("Undermap", new Vector3(0f, -50f, 0f));
        Play();
        PlayerCharacter fallen = character;
        // Moving the character under the map first, then reporting the contact, matches a real
        // fall.
        fallen.SetPlayerPosition(new Vector3(20f, -50f, 0f));

        Enter(undermap);
        Engine.Step(5);

        // The fallen character is destroyed and a new one, read again from the controller, stands
        // on the spawn point.
        Assert.False(fallen);
        PlayerCharacter respawned = player.GetPlayerCharacter();
        Assert.True(respawned);
        Near(SpawnPosition, respawned.GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    /// <summary>The player, having entered a respawn system with an option by where they fall (unlocked first) and
    /// one far off, falls under the map: the plain system takes the option unlocked last, the closest one the nearest.
    /// </summary>
    [Theory]
    [InlineData(typeof(RespawnSystem), -30f)]
    [InlineData(typeof(RespawnSystemClosest), 25f)]
    public void AfterEnteringARespawnSystemADeadPlayerRespawnsAtTheOptionItChooses(System.Type type, float x)
    {
        // The option at x 25 is unlocked first and the one at -30 last; falling at x 20, the plain
        // system takes -30 while the closest one takes 25, 5 m away against 50.
        RespawnSystem system = RespawnSystem(type, new Vector3(25f, 0f, 0f), new Vector3(-30f, 0f, 0f));
        UndermapTrigger undermap = Volume<UndermapTrigger>("Undermap", new Vector3(0f, -50f, 0f));
        Play();

        Enter(system);
        Engine.Step(2);
        // Two frames after entering, the controller holds the system it is in.
        Assert.Same(system, player.GetRespawnSystem());
        character.SetPlayerPosition(new Vector3(20f, -50f, 0f));
        Enter(undermap);
        Engine.Step(5);

        Near(new Vector3(x, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    /// <summary>A respawn system added to a volume the player already stands in takes them in at once, with its option.
    /// </summary>
    [Fact]
    public void ARespawnSystemThatWakesAroundThePlayerGivesThemItsOption()
    {
        // The volume starts with only the trigger behaviour; the respawn system is added only
        // after the player is inside it.
        WobblyPlayerCharacterTrigger volume = Volume<WobblyPlayerCharacterTrigger>("RespawnSystem", SpawnPosition);
        DefaultRespawnOption option = new GameObject("Option").AddComponent<DefaultRespawnOption>();
        option.transform.SetParent(volume.transform, false);
        Set(option, "overrideSpawnPoint", SpawnPoint("OptionSpawnPoint", new Vector3(-30f, 0f, 0f)));
        UndermapTrigger undermap = Volume<UndermapTrigger>("Undermap", new Vector3(0f, -50f, 0f));
        Play();
        Enter(volume);
        Engine.Step(2);

        // Adding the system to a volume that already holds the player must register them within
        // two frames, without a fresh Enter.
        RespawnSystem system = volume.gameObject.AddComponent<RespawnSystem>();
        Engine.Step(2);
        Assert.Same(system, player.GetRespawnSystem());
        // The player's options are exactly the one option under the volume.
        Assert.Equal(new RespawnOption[] { option }, system.GetRespawnOptions(player));
        character.SetPlayerPosition(new Vector3(20f, -50f, 0f));
        Enter(undermap);
        Engine.Step(5);

        Near(new Vector3(-30f, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LeavingARespawnSystemForgetsItsOptions()
    {
        RespawnSystem system = RespawnSystem(typeof(RespawnSystem), new Vector3(-30f, 0f, 0f));
        UndermapTrigger undermap = Volume<UndermapTrigger>("Undermap", new Vector3(0f, -50f, 0f));
        Play();
        Enter(system);
        Engine.Step(2);

        // Ending the contact is what leaves the volume; ten frames later the controller holds no
        // system and the system lists no options for the player.
        Engine.EndContact(character.GetPlayerBody().GetComponent<Collider>(), system.GetComponent<Collider>());
        Engine.Step(10);
        Assert.Null(player.GetRespawnSystem());
        Assert.Empty(system.GetRespawnOptions(player));
        Enter(undermap);
        Engine.Step(5);

        // With no system the player respawns at the gamemode's own spawn point.
        Near(SpawnPosition, player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ADeathAreaKillsThePlayerWhoseBodyLingersASecondBeforeTheyRespawn()
    {
        // The death area lies 15 m from the spawn point; Enter reports the contact without moving
        // the character there.
        DeathArea deathArea = Volume<DeathArea>("DeathArea", new Vector3(20f, 0f, 0f));
        Play();
        PlayerCharacter dying = character;

        Enter(deathArea);
        Engine.Step(1);
        Assert.True(dying.IsDead());
        // One frame in, the dead body is limp and its head can no longer be grabbed.
        Assert.False(dying.GetRagdollController().IsActiveRagdoll());
        Assert.False(dying.GetPlayerBody().GetHead().IsGrabable());

        // At 51 frames (0.85 s) the body is still there; by 66 frames (1.1 s) it is gone and a new
        // character stands on the spawn point.
        Engine.Step(50);
        Assert.True(dying);
        Engine.Step(15);
        Assert.False(dying);
        Near(SpawnPosition, player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ARespawnAreaSendsThePlayerToItsNearestSpawnPoint()
    {
        RespawnArea area = Volume<RespawnArea>("RespawnArea", new Vector3(20f, -10f, 0f));
        ColliderTriggerEvent trigger = area.gameObject.AddComponent<ColliderTriggerEvent>();
        Set(area, "colliderTriggerEvent", trigger);
        // Of the two spawn points the one at x 25 is 5 m from where the player enters and the one
        // at 40 is 20 m away, so the nearer wins.
        Set(area, "spawnPoints", new[] { SpawnPoint("Far", new Vector3(40f, 0f, 0f)), SpawnPoint("Near", new Vector3(25f, 0f, 0f)) });
        Play();
        PlayerCharacter fallen = character;
        fallen.SetPlayerPosition(new Vector3(20f, -10f, 0f));

        Enter(area);
        // The character is deactivated at once, within the same call as Enter and before any frame
        // steps.
        Assert.False(fallen.gameObject.activeSelf);
        Engine.Step(2);

        Near(new Vector3(25f, 0f, 0f), player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void TheEmoteWheelShowsWhileItsButtonIsHeldAndItsWedgesPlayTheirEmotes()
    {
        Play();
        // Searched including inactive children, since the wheel is hidden until its button is
        // held.
        UIGameplayEmoteWheel wheel = player.GetPlayerBasedUI().GetComponentInChildren<UIGameplayEmoteWheel>(true);
        Assert.False(wheel.IsShowing());

        Input.SetButton("EmoteWheel", true);
        Engine.Step(3);
        Assert.True(wheel.IsShowing());
        // Two wedges are clicked while the wheel is held; the text and the left arm's emote are
        // checked after it closes.
        Click(wheel, "Emote 3");
        Click(wheel, "Emote 1");
        Input.SetButton("EmoteWheel", false);
        Engine.Step(3);

        Assert.False(wheel.IsShowing());
        // The emote text is shown by a text component under the character, with its sprite tag
        // kept in the string.
        Assert.Equal("Follow me\n<size=350%><sprite name=Emote_Follow>", character.GetComponentInChildren<TextMeshProUGUI>().text);
        Animator animator = character.GetPlayerCharacterAnimController().GetPlayerAnimator();
        Assert.Equal((int)EmoteLeftArmType.Wave, animator.GetInteger("EmoteLeftArmIndex"));
        Assert.True(character.GetPlayerCharacterAnimController().IsEmoteLeftArmPlaying());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void APlayerWhoseHeadStaysUnderWaterForThreeSecondsDrownsAndRespawns()
    {
        GameObject lake = new GameObject("Lake");
        lake.SetActive(false);
        lake.transform.position = new Vector3(20f, 0f, 0f);
        // The water is given its data object before the lake wakes.
        Set(lake.AddComponent<Water>(), "waterDataScriptableObject", ScriptableObject.CreateInstance<WaterDataScriptableObject>());
        GameObject volume = new GameObject("WaterTrigger");
        volume.transform.SetParent(lake.transform, false);
        volume.AddComponent<WaterTrigger>();
        BoxCollider box = volume.AddComponent<BoxCollider>();
        // A 20 by 10 by 20 trigger centred at the lake spans y -5 to 5, so a player at y -4 is
        // well under water.
        box.size = new Vector3(20f, 10f, 20f);
        box.isTrigger = true;
        lake.SetActive(true);
        Play();
        PlayerCharacter drowning = character;
        drowning.SetPlayerPosition(new Vector3(20f, -4f, 0f));

        Enter(volume.GetComponent<WaterTrigger>());
        // At 170 frames (about 2.83 s) the character is in the water but alive; by 185 frames
        // (about 3.08 s) it has drowned.
        Engine.Step(170);
        Assert.True(drowning.GetPlayerCharacterMovement().IsInWater());
        Assert.False(drowning.IsDead());
        Engine.Step(15);
        Assert.True(drowning.IsDead());

        // Four more seconds later the drowned body is gone and a new character stands on the spawn
        // point.
        Engine.Step(240);
        Assert.False(drowning);
        Near(SpawnPosition, player.GetPlayerCharacter().GetCenterFeetPosition());
        Assert.Empty(exceptions);
    }
}
