/*
 * Tests vehicles and moving world parts (trains on track nodes, a conveyor belt, a trampoline,
 * elevators, a lifting bridge, traffic road nodes and a car sinking in water) by building each
 * from bare GameObjects and stepping the engine frame by frame. The helpers create objects
 * inactive, fill private serialized fields through Set, and only then activate them, so the
 * components wake with every part in place, as they would from a prefab. The constructor leaves a
 * disabled vehicle manager and a hosted server in place for every test. Contacts are raised
 * directly with Engine.BeginContact and EndContact, not found from overlapping shapes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HawkNetworking;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class VehicleTests : GameTest
{
    public VehicleTests()
    {
        // The vehicle manager's optimisation pass reads the players from the GameInstance, which these tests do not
        // build; a disabled manager still takes the vehicles' registrations.
        new GameObject("VehicleManager").AddComponent<VehicleManager>().enabled = false;
        HawkNetworkManager.DefaultInstance.HostServer(4);
    }

    /// <summary>
    /// Makes an empty child at the given local offset; passing false for worldPositionStays keeps
    /// that offset relative to the parent rather than to the world origin.
    /// </summary>
    static Transform Child(GameObject parent, Vector3 localPosition)
    {
        Transform child = new GameObject("Child").transform;
        child.SetParent(parent.transform, false);
        child.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// Places a node on the ground plane at (x, 0, z) and sets it as the previous node's nextNode,
    /// so calling this in sequence lays a one-way chain; a null previous starts a new chain.
    /// </summary>
    static T Node<T>(float x, float z, TrainTrackNode previous) where T : TrainTrackNode
    {
        T node = new GameObject("Node").AddComponent<T>();
        node.transform.position = new Vector3(x, 0f, z);
        // Unity's implicit bool conversion treats both null and destroyed nodes as absent here.
        if (previous)
            Set(previous, "nextNode", node);
        return node;
    }

    // A locomotive as its prefab holds it (built inactive so every part is there before Awake), its back coupling 2
    // behind it, driven by its AI from the start node, pulling the given carts.
    static PlayerTrainMovement Train(TrainTrackNode start, params PlayerTrainCart[] carts)
    {
        GameObject go = new GameObject("Train");
        go.SetActive(false);
        go.AddComponent<PlayerTrain>();
        go.AddComponent<PlayerTrainAi>();
        // The connector and movement components are read back rather than added, so adding
        // PlayerTrain and PlayerTrainAi brings them along; the back coupling sits 2 behind the
        // locomotive's origin.
        Set(go.GetComponent<PlayerTrainConnector>(), "backConnection", Child(go, new Vector3(0f, 0f, -2f)));
        PlayerTrainMovement movement = go.GetComponent<PlayerTrainMovement>();
        Set(movement, "overrideStartNode", start);
        Set(movement, "trainCarts", new List<PlayerTrainCart>(carts));
        Set(movement, "wheelAxles", new Transform[0]);
        go.SetActive(true);
        return movement;
    }

    [Fact]
    public void AiDrivenTrainPullsItsCartAlongTheTrackNodesRoundABend()
    {
        // Track: 20 up the z axis, a right-angle bend, 20 along x, then a long straight out to x
        // 100.
        TrainTrackNode n0 = Node<TrainTrackNode>(0f, 0f, null);
        TrainTrackNode n1 = Node<TrainTrackNode>(0f, 20f, n0);
        TrainTrackNode n2 = Node<TrainTrackNode>(20f, 20f, n1);
        Node<TrainTrackNode>(100f, 20f, n2);
        var reached = new List<string>();
        // Only n1 is watched; each part that passes it is recorded by its rigidbody's name, so the
        // expected order is the locomotive and then the cart.
        n1.onTrainPartReachedNode += (train, part) => reached.Add(part.rigidbody.name);

        GameObject cartObject = new GameObject("Cart");
        PlayerTrainCart cart = cartObject.AddComponent<PlayerTrainCart>();
        // The cart's front coupling, 2 ahead of its origin, meets the locomotive's back coupling 2
        // behind, which gives the gap of 4 checked below.
        Set(cartObject.GetComponent<PlayerTrainConnector>(), "frontConnection", Child(cartObject, new Vector3(0f, 0f, 2f)));
        PlayerTrainMovement train = Train(n0, cart);

        Engine.Step(300);

        Vector3 front = train.transform.position, back = cartObject.transform.position;
        // After 300 frames the AI holds a speed between 14 and 15, and the front is past the bend
        // at n2 (x 20) but well short of the last node.
        Assert.InRange(train.GetCurrentSpeed(), 14f, 15f);
        Assert.InRange(front.x, 25f, 60f);
        Assert.Equal(new[] { "Train", "Cart" }, reached);
        // Hitched 4 behind (coupling to coupling), the cart has come round the bend onto the same line.
        Assert.InRange(back.z, 19.8f, 20.2f);
        Assert.InRange(front.x - back.x, 3.8f, 4.2f);
    }

    [Fact]
    public void UndergroundTrainStopsAtTheStationWithItsDoorsOpenAndLeavesAfterTheWait()
    {
        TrainTrackNode n0 = Node<TrainTrackNode>(0f, 0f, null);
        // The station node sits 60 along z, and the wait is shortened to 3 s so that the whole
        // stop fits in a few hundred frames.
        TrainTrackStationUndergroundNode station = Node<TrainTrackStationUndergroundNode>(0f, 60f, n0);
        Node<TrainTrackNode>(0f, 200f, station);
        PlayerTrainMovement train = Train(n0);
        Set(train.GetComponent<PlayerTrainAi>(), "stationWaitTime", 3f);
        Animator animator = train.gameObject.AddComponent<Animator>();
        // The doors are seen only through the bRightDoorsOpen flag of the animator handed to
        // PlayerTrainUnderground.
        Set(train.gameObject.AddComponent<PlayerTrainUnderground>(), "animator", animator);

        // Steps until the doors open, with 1200 frames as a cap, so the checks below run on the
        // frame the train has halted at the station.
        for (int frames = 0; frames < 1200 && !animator.GetBool("bRightDoorsOpen"); frames++)
            Engine.Step(1);
        Assert.InRange(train.transform.position.z, 60f, 61f);
        Assert.InRange(Math.Abs(train.GetCurrentSpeed()), 0f, 0.05f);

        // At 60 frames a second and a 3 s wait, the doors are still open 170 frames in and closed
        // by frame 190; 60 frames after that, the train has pulled out past z 62.
        Engine.Step(170);
        Assert.True(animator.GetBool("bRightDoorsOpen"));
        Engine.Step(20);
        Assert.False(animator.GetBool("bRightDoorsOpen"));
        Engine.Step(60);
        Assert.True(train.transform.position.z > 62f);
    }

    /// <summary>
    /// Builds a named body with a rigidbody, kinematic or not, and a collider of type T; the
    /// collider is returned, so callers reach the rigidbody and the object through it.
    /// </summary>
    static Collider Body<T>(string name, Vector3 position, bool kinematic) where T : Collider
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Rigidbody>().isKinematic = kinematic;
        return go.AddComponent<T>();
    }

    [Fact]
    public void ConveyorBeltCarriesWhatLiesOnItAlongItsForwardAndRampsDownWhenSwitchedOff()
    {
        Collider beltCollider = Body<BoxCollider>("Belt", Vector3.zero, true);
        // A 90 degree turn about y points the belt's forward along +x, which is why only
        // velocity.x is checked.
        beltCollider.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        ConveyorBeltPlatform belt = beltCollider.gameObject.AddComponent<ConveyorBeltPlatform>();
        Collider crate = Body<BoxCollider>("Crate", Vector3.up, false);
        crate.gameObject.AddComponent<DynamicObject>();
        Engine.Step(1);

        // The crate counts as lying on the belt only from this call until the EndContact below.
        Engine.BeginContact(beltCollider, crate);
        Engine.Step(1);
        // On contact the crate takes the belt's full speed of 2 within one frame, checked to three
        // decimal places.
        Assert.Equal(2f, crate.attachedRigidbody.velocity.x, 3);

        belt.SetIsOn(false);
        Engine.Step(6); // 5 fixed steps of 0.02 s at 4 units/s²
        // 2 − 5 × 0.02 × 4 = 1.6; at that rate the remaining 1.6 is gone after 20 more fixed
        // steps, which fit well inside the next 30 frames.
        Assert.Equal(1.6f, crate.attachedRigidbody.velocity.x, 3);
        Engine.Step(30);
        Assert.Equal(Vector3.zero, crate.attachedRigidbody.velocity);

        Engine.EndContact(beltCollider, crate);
        // Switched back on with nothing touching it, the belt returns to speed 2 but leaves the
        // crate at rest.
        belt.SetIsOn(true);
        Engine.Step(30);
        Assert.Equal(2f, belt.GetCurrentSpeed());
        Assert.Equal(Vector3.zero, crate.attachedRigidbody.velocity);
    }

    /// <summary>
    /// Rows: a ball above the bed is sent up at 15, a ball below it or one landing on a disabled
    /// trampoline keeps its downward 8, and the sideways 3 is kept in every case.
    /// </summary>
    [Theory]
    [InlineData(1f, true, 15f)]
    [InlineData(-1f, true, -8f)]
    [InlineData(1f, false, -8f)]
    public void TrampolineBouncesWhatLandsOnTopWhileEnabled(float height, bool enabled, float upwardsAfter)
    {
        Collider bed = Body<BoxCollider>("Trampoline", Vector3.zero, true);
        Trampoline trampoline = bed.gameObject.AddComponent<Trampoline>();
        Collider ball = Body<SphereCollider>("Ball", new Vector3(0f, height, 0f), false);
        ball.attachedRigidbody.velocity = new Vector3(3f, -8f, 0f);
        // The frame lets both bodies start before the trampoline is switched and the contact is
        // raised.
        Engine.Step(1);
        trampoline.enabled = enabled;

        Engine.BeginContact(ball, bed);

        // The bounce is applied within BeginContact itself, with no frame stepped after it.
        Assert.Equal(new Vector3(3f, upwardsAfter, 0f), ball.attachedRigidbody.velocity);
    }

    /// <summary>
    /// A reach predicate that never holds, fitted only to the floors passed as locked.
    /// </summary>
    sealed class Locked : PredicateComponent
    {
        public override bool IsTrue() => false;
    }

    // A door (internal serialized class of the elevator) whose two halves stand on the given object.
    static object Door(GameObject on)
    {
        // ElevatorDoor cannot be named from this assembly, so it is found by name in Elevator's
        // assembly and created by reflection; its two halves start 0.75 either side of the centre
        // along z.
        object door = Activator.CreateInstance(typeof(Elevator).Assembly.GetType("ElevatorDoor"));
        Set(door, "leftSideDoor", Child(on, new Vector3(0f, 0f, 0.75f)));
        Set(door, "rightSideDoor", Child(on, new Vector3(0f, 0f, -0.75f)));
        return door;
    }

    // An elevator whose lift starts at floor 0 (y 0), with one floor every 10 up, each with a landing door;
    // the floors given are locked.
    static Elevator Elevator(int floorCount, params int[] locked)
    {
        GameObject go = new GameObject("Elevator");
        // The elevator stays inactive until every floor and door is set; the frame stepped after
        // activation lets it start before the test uses it.
        go.SetActive(false);
        Elevator elevator = go.AddComponent<Elevator>();
        GameObject lift = Body<BoxCollider>("Lift", Vector3.zero, true).gameObject;
        Set(elevator, "liftItself", lift.AddComponent<Platform>());
        Set(elevator, "elevatorDoor", Door(lift));
        Type floorType = typeof(Elevator).Assembly.GetType("ElevatorFloor");
        // ElevatorFloor cannot be named here either, so a typed array of it is made by reflection
        // and filled slot by slot.
        Array floors = Array.CreateInstance(floorType, floorCount);
        for (int i = 0; i < floorCount; i++)
        {
            GameObject landing = new GameObject("Floor " + i);
            landing.transform.position = new Vector3(0f, 10f * i, 0f);
            object floor = Activator.CreateInstance(floorType);
            Set(floor, "floorTransform", landing.transform);
            Set(floor, "floorDoor", Door(landing));
            // Only floors listed in locked get the always-false predicate; the rest are left
            // without one.
            if (Array.IndexOf(locked, i) >= 0)
                Set(floor, "canReachedPredicate", landing.AddComponent<Locked>());
            floors.SetValue(floor, i);
        }
        Set(elevator, "elevatorFloors", floors);
        go.SetActive(true);
        Engine.Step(1);
        return elevator;
    }

    [Fact]
    public void ElevatorClosesItsDoorsTravelsToTheFloorThenOpensTheDoorsThere()
    {
        Elevator elevator = Elevator(3);
        // liftItself is private, so the lift's transform is read back through reflection; its
        // first child is the left half of the lift door, starting at z 0.75.
        Transform lift = ((Platform)typeof(Elevator).GetField("liftItself", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(elevator)).transform;
        Transform liftDoor = lift.GetChild(0), landingDoor = GameObject.Find("Floor 2").transform.GetChild(0);
        var reached = new List<int>();
        elevator.onReachedFloor += floor => reached.Add(floor);

        elevator.GoToFloor(2);
        Engine.Step(360); // 20 up at 5 units/s, then 1.5 of door travel at 1 unit/s
        // 4 s of travel plus 1.5 s of opening make 330 frames, inside the 360 stepped.
        Assert.Equal(new[] { 2 }, reached);
        Assert.InRange(lift.position.y, 19.9f, 20f); // arrived within 0.1
        Assert.False(elevator.IsMoving());
        Assert.InRange(liftDoor.localPosition.z, 2.2f, 2.25f); // slid 1.5 open, within 0.05
        Assert.InRange(landingDoor.localPosition.z, 2.2f, 2.25f);

        elevator.GoToFloor(0);
        Engine.Step(60); // the doors are still closing: the lift waits
        Assert.InRange(lift.position.y, 19.9f, 20f);
        // Both left halves are below 2 on their way from 2.25 back towards 0.75, while the lift
        // has not moved.
        Assert.True(liftDoor.localPosition.z < 2f && landingDoor.localPosition.z < 2f);
        Engine.Step(360);
        Assert.Equal(new[] { 2, 0 }, reached);
        Assert.InRange(lift.position.y, 0f, 0.1f);
        // Back at floor 0, the landing door of floor 2 has slid to within 0.05 of its starting
        // 0.75.
        Assert.InRange(landingDoor.localPosition.z, 0.75f, 0.8f);
    }

    /// <summary>
    /// First row: locked floor 1, between 0 and 2, is stepped over on the way up.
    /// </summary>
    [Theory]
    [InlineData(1, 0, true, 2)]
    [InlineData(0, 2, true, 1)] // past the top it wraps round to the first floor that can be reached
    [InlineData(2, 0, false, 1)] // and below the bottom likewise
    public void ElevatorNextAndPreviousFloorSkipAFloorThatCannotBeReached(int locked, int from, bool next, int expected)
    {
        Elevator elevator = Elevator(3, locked);
        // A start other than floor 0 takes a trip first; 400 frames cover 20 of travel and the
        // doors at the speeds asserted above.
        if (from != 0)
        {
            elevator.GoToFloor(from);
            Engine.Step(400);
        }

        if (next)
            elevator.NextFloor();
        else
            elevator.PreviousFloor();
        Engine.Step(400);

        Assert.Equal(expected, elevator.GetCurrentFloorNum());
    }

    [Fact]
    public void BridgeLiftsAndLowersInTurnAndTheRoadOverItIsPassableOnlyWhileItIsFullyDown()
    {
        // Bridge timings: 2 s closed, a 45 degree lift at 90 degrees a second so each raise or
        // lower takes 0.5 s, and 1 s open.
        GameObject go = new GameObject("Bridge");
        go.SetActive(false);
        Bridge bridge = go.AddComponent<Bridge>();
        Transform deck = Child(go, Vector3.zero);
        Set(bridge, "decks", new[] { deck });
        Set(bridge, "openAngle", 45f);
        Set(bridge, "deckSpeed", 90f);
        Set(bridge, "closedDuration", 2f);
        Set(bridge, "openDuration", 1f);
        go.SetActive(true);
        GameObject nodeObject = new GameObject("Road node");
        nodeObject.SetActive(false);
        // The road node is filled and activated after the bridge, so its bridge is set when it
        // wakes.
        RoadNodeBridge node = nodeObject.AddComponent<RoadNodeBridge>();
        Set(node, "bridge", bridge);
        nodeObject.SetActive(true);

        var passable = new List<bool>();
        var angles = new List<float>();
        foreach (int frames in new[] { 60, 75, 39, 21, 45 }) // to 1 s, 2.25 s, 2.9 s, 3.25 s, 4 s
        {
            Engine.Step(frames);
            passable.Add(node.CanMoveToNode());
            // Quaternion.Angle gives the deck's tilt from level; MathF.Round rounds halves to
            // even, so the 22.5 reached a quarter second into a half-second move is recorded as
            // 22.
            angles.Add(MathF.Round(Quaternion.Angle(Quaternion.identity, deck.localRotation)));
        }

        // The asserted angles place the raise at 2 s and the lowering at 3 s: 22 at 2.25 s, fully
        // 45 at 2.9 s, 22 again at 3.25 s and level by 4 s, with the road passable only at the
        // level readings.
        Assert.Equal(new[] { true, false, false, false, true }, passable);
        Assert.Equal(new[] { 0f, 22f, 45f, 22f, 0f }, angles);
    }

    static RoadNode RoadNode(GameObject go, Vector3 position, float heading)
    {
        // Heading is a rotation about y in degrees, so 0 and 180 face opposite ways along z.
        go.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, heading, 0f));
        return go.AddComponent<RoadNode>();
    }

    [Fact]
    public void TrafficManagerFindsTheClosestRoadNodeAndTheClosestOneOfTheOtherLaneButNotANodeOnAVehicle()
    {
        TrafficManager traffic = new GameObject("Traffic").AddComponent<TrafficManager>();
        RoadNode lane = RoadNode(new GameObject("A"), Vector3.zero, 0f);
        RoadNode otherLane = RoadNode(new GameObject("B"), new Vector3(4f, 0f, 10f), 180f);
        // C lies nearer to A than B does, but at heading 90 it faces along neither lane.
        RoadNode(new GameObject("C"), new Vector3(0f, 0f, 3f), 90f);
        // The node road rage puts on the vehicle it chases.
        RoadNode(Train(null).gameObject, new Vector3(0f, 0f, 1f), 180f);
        Engine.Step(1);

        Assert.Same(lane, traffic.GetClosestNode(new Vector3(0f, 0f, 1f)));
        Assert.Same(otherLane, traffic.GetClosestOppisiteNode(lane.GetPosition(), lane.GetForward()));
    }

    [Theory]
    [InlineData(4f, false)]
    [InlineData(2f, true)]
    public void VehicleLeftSunkDeepInWaterForTwoSecondsIsDestroyed(float depth, bool kept)
    {
        GameObject lake = new GameObject("Lake");
        lake.SetActive(false);
        lake.AddComponent<Water>();
        GameObject trigger = Child(lake, Vector3.zero).gameObject;
        trigger.AddComponent<WaterTrigger>();
        BoxCollider volume = trigger.AddComponent<BoxCollider>();
        volume.isTrigger = true;
        lake.SetActive(true);
        GameObject car = new GameObject("Car");
        car.SetActive(false);
        // Depth is taken as the car's negative y, with the water at the origin.
        car.transform.position = new Vector3(0f, -depth, 0f);
        car.AddComponent<PlayerBumperCar>();
        Collider body = car.AddComponent<BoxCollider>();
        car.SetActive(true);
        Engine.Step(1);

        // The car's collider is put into the lake's trigger volume directly, not by moving it
        // there.
        Engine.BeginContact(volume, body);
        // 110 frames, just under 2 s, still leave the car in place; 20 more take the time past 2
        // s.
        Engine.Step(110);
        Assert.True(car.activeSelf);
        Engine.Step(20);

        Assert.Equal(kept, car.activeSelf);
        // Unity's overloaded bool is false once an object is destroyed, so this line checks
        // destruction and not mere deactivation.
        Assert.Equal(kept, (bool)car);
    }
}
