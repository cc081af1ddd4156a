/*
 * Runs the game's vehicles through scripted scenarios and checks what results: road cars, a boat,
 * a plane and a helicopter, plus the phone box, the limit spawner, the repair and paint shops,
 * resting out of reach, and trailer hitches. The helpers at the top build vehicles in code.
 * BuildCar adds the rigidbody, the movement and input components and two axles of wheels. Seats
 * adds an enter/exit interaction with a seat and an exit point per seat, and the prefab helpers
 * add paint or dent parts on top of BuildCar. Each test spawns through the networked prefab path,
 * seats players with Enter, drives input through Rewired player 0 or calls the movement directly,
 * advances Engine by counts of steps, and asserts on the state. Most tests end by checking that
 * the exceptions collection is empty.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using Xunit;

/// <summary>
/// The step counts read as 60 steps a second: the helicopter test's own comment calls 180 steps 3
/// s.
/// </summary>
public class DrivingTests : GameTest
{
    /// <summary>
    /// Spawns a networked instance of prefab and returns it typed. The spawn reports its object
    /// through a callback, so the result is known only after that callback has run.
    /// </summary>
    static T Spawn<T>(GameObject prefab, Vector3 position = default) where T : HawkNetworkBehaviour
    {
        // This stays null if the callback has not fired by the end of the single step below, and
        // the caller then gets null back.
        T spawned = null;
        // The cast to T throws InvalidCastException if the spawned behaviour is not a T.
        NetworkPrefab.SpawnNetworkPrefab(prefab, x => spawned = (T)x, position, Quaternion.identity);
        // One step lets the spawn finish, so the callback can set spawned before it is returned.
        Engine.Step(1);
        return spawned;
    }

    /// <summary>
    /// Gives vehicle an ActionEnterExitInteract, reusing one that is already there, and fills its
    /// seat allocation with count seats, each with its own exit point.
    /// </summary>
    static void Seats(GameObject vehicle, int count)
    {
        ActionEnterExitInteract interact = vehicle.GetComponent<ActionEnterExitInteract>() ?? vehicle.AddComponent<ActionEnterExitInteract>();
        PlayerSeat[] seats = new PlayerSeat[count];
        for (int i = 0; i < count; i++)
        {
            // Seats alternate sides in rows. Even i sits at x = -0.5 and odd i at x = 0.5. The
            // integer division -i / 2 starts a new row every two seats, so seats 0 and 1 share z =
            // 0 and seats 2 and 3 sit at z = -1.
            seats[i] = Child(vehicle, "Seat " + i, new Vector3(i % 2 == 0 ? -0.5f : 0.5f, 0.5f, -i / 2)).gameObject.AddComponent<PlayerSeat>();
            // Each exit lies 2 units out on its seat's own side, in the same row. Seat 0's exit at
            // (-2, 0, 0) is where the exit test expects the driver's feet.
            Set(seats[i], "seatExitTransform", Child(vehicle, "Exit " + i, new Vector3(i % 2 == 0 ? -2f : 2f, 0f, -i / 2)));
        }
        // The seats go into a new allocation, which is attached to the interaction only after it
        // holds them.
        VehicleSeatAllocation allocation = new VehicleSeatAllocation();
        Set(allocation, "playerSeats", seats);
        Set(interact, "seatAllocation", allocation);
    }

    /// <summary>
    /// Puts a WheelCollider on its own child at (x, 0, z), with a Visual child under it. BuildCar's
    /// four calls put the wheels 1 unit either side and 1.5 units fore and aft.
    /// </summary>
    static WheelCollider Wheel(GameObject car, float x, float z)
    {
        WheelCollider wheel = Child(car, "Wheel", new Vector3(x, 0f, z)).gameObject.AddComponent<WheelCollider>();
        Child(wheel.gameObject, "Visual", Vector3.zero);
        return wheel;
    }

    // A car: the front axle steers, the rear (or, front-wheel drive, the front) axle drives; the rear axle holds
    // the handbrake.
    static void BuildCar(GameObject car, bool frontWheelDrive = false)
    {
        car.AddComponent<Rigidbody>().mass = 1200f;
        car.AddComponent<PlayerVehicleRoad>();
        // The movement component is kept because its axle list is filled below.
        PlayerVehicleRoadMovement movement = car.AddComponent<PlayerVehicleRoadMovement>();
        car.AddComponent<PlayerVehicleRoadInput>();
        // Two seats: a driver plus one passenger, so the passenger test finds the car full at the
        // third player.
        Seats(car, 2);
        // Axle 0 is the front (z = 1.5) and axle 1 the rear (z = -1.5). The tests index
        // GetAxleInfos()[0] and [1] in that order.
        Set(movement, "axleInfos", new List<AxleInfo>
        {
            new AxleInfo { leftWheel = Wheel(car, -1f, 1.5f), rightWheel = Wheel(car, 1f, 1.5f), bSteering = true, bMotor = frontWheelDrive },
            new AxleInfo { leftWheel = Wheel(car, -1f, -1.5f), rightWheel = Wheel(car, 1f, -1.5f), bMotor = !frontWheelDrive, bHandbrake = true },
        });
    }

    // A car that takes its owner's colour, with the GUID its shop listing and the player's save know it by.
    static GameObject PaintableCarPrefab(string guid) => RegisteredPrefab("Car", go =>
    {
        BuildCar(go);
        // The GUIDComponent is fetched, not added, so this relies on the built car already
        // carrying one.
        Set(go.GetComponent<GUIDComponent>(), "guidString", guid);
        Child(go, "Body", Vector3.zero).gameObject.AddComponent<MeshRenderer>();
        go.AddComponent<PlayerVehicleCustomizeColour>();
    });

    // A car whose body dents: its health falls in stages (the empty particle and part slots as the prefab leaves them).
    static GameObject DentableCarPrefab() => RegisteredPrefab("Car", go =>
    {
        BuildCar(go);
        // A 2 × 1.5 × 4 box is the collider that the crash and shop tests bring into contact with
        // walls and triggers.
        go.AddComponent<BoxCollider>().size = new Vector3(2f, 1.5f, 4f);
        PlayerVehicleRoadDestructable destructable = go.AddComponent<PlayerVehicleRoadDestructable>();
        Set(destructable, "jointPieces", new VehicleRoadDestructableJointPiece[0]);
        Set(destructable, "bodyDamagedParticleOneShots", new BaseParticleInstance[0]);
        Set(destructable, "jointFallenParticleOneShots", new BaseParticleInstance[0]);
        // Each of the three smoke stages gets a new, unconfigured particle instance.
        foreach (string smoke in new[] { "damagedSmokeParticle", "veryDamagedSmokeParticle", "destroyedSmokeParticle" })
            Set(destructable, smoke, new BaseParticleInstance());
        Set(destructable, "bodyFilter", Child(go, "Body", Vector3.zero).gameObject.AddComponent<MeshFilter>());
        Set(destructable, "destroyedVehiclePrefab", new AssetReference());
    });

    /// <summary>
    /// Builds a fresh plain car prefab on every call and spawns it. frontWheelDrive moves the motor
    /// to the front axle.
    /// </summary>
    static PlayerVehicleRoad Car(bool frontWheelDrive = false) =>
        Spawn<PlayerVehicleRoad>(RegisteredPrefab("Car", go => BuildCar(go, frontWheelDrive)));

    /// <summary>
    /// Makes a trigger box on a child of parent, offset by z. Both shops place the door at 0, the
    /// sensor at -3 and the bay at 4.
    /// </summary>
    static VehicleTriggerEvent Trigger(GameObject parent, string name, float z)
    {
        GameObject go = Child(parent, name, new Vector3(0f, 0f, z)).gameObject;
        go.AddComponent<BoxCollider>().isTrigger = true;
        return go.AddComponent<VehicleTriggerEvent>();
    }

    /// <summary>
    /// Asks the vehicle's interaction to seat player, then runs two steps so the seat, driver and
    /// input changes land before the caller asserts.
    /// </summary>
    static void Enter(Component vehicle, PlayerController player)
    {
        vehicle.GetComponent<ActionEnterExitInteract>().RequestEnter(player);
        Engine.Step(2);
    }

    [Fact]
    public void DriverEntersTheCarAndTheRewiredAxesTurnTheFrontWheelsDriveTheRearAndPushTheBodyUpAHill()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerVehicleRoad car = Car();
        PlayerVehicleRoadMovement movement = car.GetComponent<PlayerVehicleRoadMovement>();
        car.transform.rotation = Quaternion.Euler(-10f, 0f, 0f); // nose up a slope: the hill start pushes

        // Entering gives the player's transform to the car and turns off the character's own
        // controls.
        Enter(car, player);
        Assert.Same(player, car.GetDriverPlayerController());
        Assert.Same(player, car.GetActionEnterExitInteract().GetDriversSeat().GetOccupier());
        Assert.Same(car.transform, player.GetPlayerTransform());
        Assert.True(car.IsEngineOn());
        Assert.False(player.GetPlayerCharacter().GetPlayerCharacterInput().IsControlsEnabled());

        // The axes are set on Rewired player 0 and stay held for the ten steps that follow.
        Player rewired = ReInput.players.GetPlayer(0);
        rewired.SetAxis("Acceleration", 1f);
        rewired.SetAxis("SteerAxis", -0.5f);
        Engine.Step(10);

        // Axle 0 is the front and axle 1 the rear, in BuildCar's order.
        AxleInfo front = movement.GetAxleInfos()[0], rear = movement.GetAxleInfos()[1];
        Assert.InRange(front.leftWheel.steerAngle, -15f, -14f); // half of 30 degrees, a little less at speed
        Assert.Equal(front.leftWheel.steerAngle, front.rightWheel.steerAngle);
        Assert.Equal(0f, rear.leftWheel.steerAngle);
        // No ground under the wheels here: the airborne driven wheels get the torque against their spin.
        Assert.Equal(900f, Math.Abs(rear.rightWheel.motorTorque));
        // The default build is rear-wheel drive, so the front wheels get no torque.
        Assert.Equal(0f, front.leftWheel.motorTorque);
        // The car picks up speed within ten steps even on the 10-degree nose-up slope.
        Assert.True(movement.GetCurrentSpeed() > 1f);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DriverLeavingAtTheSeatsExitStopsTheEngineAndBrakesTheDrivenWheels()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerVehicleRoad car = Car();
        PlayerVehicleRoadMovement movement = car.GetComponent<PlayerVehicleRoadMovement>();
        Enter(car, player);
        ReInput.players.GetPlayer(0).SetAxis("Acceleration", 1f);
        Engine.Step(5);

        PlayerCharacter character = player.GetPlayerCharacter();
        // RequestExit places the character at once: the feet position is checked before any step
        // runs.
        car.GetActionEnterExitInteract().RequestExit(player);
        Assert.Equal(new Vector3(-2f, 0f, 0f), character.GetPlayerBody().GetCenterFeetPosition()); // set down at the seat's exit
        // Two steps let the engine stop and return control to the character before the checks.
        Engine.Step(2);

        Assert.Null(car.GetDriverPlayerController());
        Assert.False(car.IsEngineOn());
        Assert.False(car.IsVehicleEnabled());
        Assert.Same(character.GetPlayerTransform(), player.GetPlayerTransform());
        Assert.True(character.GetPlayerCharacterInput().IsControlsEnabled());
        // Axle 1 is the driven one. With no driver its torque is 0 and it holds a 30000 brake, the
        // same figure the theory's throttle-against-motion row expects.
        AxleInfo rear = movement.GetAxleInfos()[1];
        Assert.Equal(0f, rear.leftWheel.motorTorque);
        Assert.Equal(30000f, rear.leftWheel.brakeTorque);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DriverOpeningAMenuLeavesTheCarWithoutThrottle()
    {
        PlayerController player = HostPlayerWithCharacter();
        // Front-wheel drive, so axle 0's torque is the one that would show any leftover throttle.
        PlayerVehicleRoad car = Car(frontWheelDrive: true);
        PlayerVehicleRoadMovement movement = car.GetComponent<PlayerVehicleRoadMovement>();
        Enter(car, player);

        // The pause menu and the other full-screen menus take the gameplay input, which resets the held input.
        player.GetPlayerControllerInputManager().DisableGameplayInput(this);
        Engine.Step(5);

        // The driven front wheel has no torque five steps after gameplay input is taken away.
        Assert.Equal(0f, movement.GetAxleInfos()[0].leftWheel.motorTorque);
        Assert.False(movement.IsReversing());
    }

    // The wheels each physics step for the car's speed and the input: steering falls to a fifth from 80 mph; no
    // torque at top speed (a fifth of it in water); throttle against the motion brakes; the handbrake holds its axle.
    [Theory]
    [InlineData(0f, 1f, 1f, false, false, 900f, 0f, 30f)]
    [InlineData(120f, 1f, 1f, false, false, 0f, 0f, 6f)]
    [InlineData(30f, 1f, 1f, false, true, 0f, 0f, 21f)]
    [InlineData(50f, -1f, 0f, false, false, 0f, 30000f, 0f)]
    [InlineData(0f, 0f, 0f, true, false, 0f, 10000f, 0f)]
    public void WheelsFollowTheInputWithinTheCarsLimits(float mph, float acceleration, float steering, bool handbrake, bool inWater,
        float rearTorque, float rearBrake, float frontSteer)
    {
        // A host with no character, and nobody enters the car: the only input is the one passed to
        // SimulateVehicleInput.
        HostPlayer(0);
        PlayerVehicleMovement movement = Car().GetVehicleMovementBase();
        PlayerVehicleRoadMovement road = (PlayerVehicleRoadMovement)movement;
        // Converts mph to m/s along +z. For example, 120 mph is about 53.6 m/s and 50 mph about
        // 22.4 m/s.
        movement.GetRigidbody().velocity = new Vector3(0f, 0f, mph / 2.23693629f);
        if (inWater)
            movement.OnEnteredWater(new GameObject("Lake").AddComponent<Water>(), null);

        // A single direct call with no Engine.Step, so the asserted wheel values come from this
        // one update.
        road.SimulateVehicleInput(new VehicleRoadInput { acceleration = acceleration, steering = steering, bHandbrake = handbrake });

        AxleInfo front = road.GetAxleInfos()[0], rear = road.GetAxleInfos()[1];
        // The sign of the torque is not checked, only its size, to three decimal places.
        Assert.Equal(rearTorque, Math.Abs(rear.leftWheel.motorTorque), 3);
        // Rear brake rows: full reverse at 50 mph while moving forward gives 30000, and the
        // handbrake at rest gives 10000. The rows with throttle along the motion brake nothing.
        Assert.Equal(rearBrake, rear.rightWheel.brakeTorque);
        // Steering worked through the rows: full lock at rest gives 30, and at 120 mph a fifth of
        // that, 6. At 30 mph it gives 21, which lies on a straight line from 30 at 0 mph to 6 at
        // 80 mph (30 − 24 × 30 / 80 = 21). At 50 mph with no steering it gives 0.
        Assert.Equal(frontSteer, front.leftWheel.steerAngle, 3);
    }

    [Fact]
    public void PhoneBoxSpawnsTheChosenUnlockedCarInTheOwnersColourAsTheirOnePersonalVehicle()
    {
        PlayerController player = HostPlayerWithCharacter();
        // The prefab itself, not a spawned car, is what gets unlocked and keyed in the player's
        // saved vehicle data.
        PlayerVehicle carPrefab = PaintableCarPrefab("3f2c7c1e-5a7d-4d0b-9c1a-2b8e6f4d1a01").GetComponent<PlayerVehicle>();
        player.GetPlayerControllerUnlocker().UnlockVehicle(carPrefab);
        // The saved colour goes into the persistent data for this prefab before any car of it
        // exists.
        player.GetPlayerPersistentData().VehiclesData.GetUnlockedData(carPrefab).CustomizeData =
            new VehicleCustomizeColourData { primaryColor = Color.red }; // as the paint shop saved it
        // A vehicle list holding only this prefab is what the phone box offers.
        VehiclesScriptableObject vehicles = ScriptableObject.CreateInstance<VehiclesScriptableObject>();
        Set(vehicles, "vehiclePrefabs", new[] { carPrefab });
        GameObject box = new GameObject("TelephoneBox");
        // The box is built inactive and switched on only after its fields are filled, so any Awake
        // or OnEnable work sees them set.
        box.SetActive(false);
        // One seat lets the player enter the box the same way as a car.
        Seats(box, 1);
        TelephoneBox phone = box.AddComponent<TelephoneBox>();
        Set(phone, "vehicleSpawnTransform", Child(box, "Spawn", new Vector3(10f, 0f, 0f)));
        Set(phone, "avaliableVehiclesData", vehicles);
        box.SetActive(true);
        Engine.Step(1);
        PlayerControllerEmployment employment = player.GetPlayerControllerEmployment();

        // Entering the box seats the player in it. After the spawn the box has no driver and the
        // player drives the new car.
        Enter(phone, player);
        Assert.Equal(new[] { carPrefab }, phone.GetUnlockedVehicles(player));
        phone.ClientSpawnVehicle(carPrefab, player);
        Engine.Step(2);

        PlayerVehicle car = employment.GetPersonalVehicle();
        Assert.NotNull(car);
        // A new instance, not the prefab's component.
        Assert.NotSame(carPrefab, car);
        // The car appears at the Spawn child's (10, 0, 0).
        Assert.Equal(new Vector3(10f, 0f, 0f), car.transform.position);
        Assert.Null(phone.GetActionEnterExitInteract().GetDriverController());
        Assert.Same(player, car.GetDriverPlayerController());
        Assert.True(car.IsPersonalVehicle() && car.IsDriverTheOwner());
        Assert.Equal(Color.red, ((PlayerVehicleCustomizeColour)car.GetVehicleCustomize()).GetPrimaryColour());

        // A second spawn while the first car still exists. The 60 steps, one second, give time for
        // the old car to be removed.
        Enter(phone, player);
        phone.ClientSpawnVehicle(carPrefab, player);
        Engine.Step(60);

        // A destroyed Unity object converts to false, which is what this and the next check rely
        // on.
        Assert.False(car); // the last one vanished
        Assert.True(employment.GetPersonalVehicle());
        Assert.Same(player, employment.GetPersonalVehicle().GetDriverPlayerController());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void LimitSpawnerRemovesTheOldestOfItsVehiclesBeforeASpawnSoItsLimitHolds()
    {
        HostPlayer(0);
        GameObject carPrefab = RegisteredPrefab("Car", go => BuildCar(go));
        GameObject depot = new GameObject("Depot");
        depot.SetActive(false);
        Set(depot.AddComponent<GUIDComponent>(), "guidString", "0d8a4f52-7b61-4c2e-8f3a-5e9b1c7d2a10");
        PlayerVehicleLimitSpawner spawner = depot.AddComponent<PlayerVehicleLimitSpawner>();
        // With a limit of 2, the loop's third spawn must first remove spawned[0].
        Set(spawner, "limit", 2);
        depot.SetActive(true);
        Engine.Step(1);

        var spawned = new List<PlayerVehicle>();
        for (int i = 0; i < 3; i++)
        {
            // This parses as (i < 2) == IsSpawnable(): spawnable before the first two spawns and
            // not before the third, which is still requested.
            Assert.True(i < 2 == spawner.IsSpawnable());
            // spawned.Add is the callback, so the list fills in spawn order and index 0 is the
            // oldest car.
            spawner.ServerSpawn(carPrefab, spawned.Add, new Vector3(5f * i, 0f, 0f));
            Engine.Step(60);
        }

        // A destroyed object tests false: the oldest car is gone and the two newer ones remain.
        Assert.False(spawned[0]);
        Assert.True(spawned[1] && spawned[2]);
        Assert.False(spawner.IsSpawnable());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HeadOnCrashesDentTheCarAtMostTenAtATimeAndABadlyDentedCarDrivesWithLessTorque()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerVehicleRoad car = Spawn<PlayerVehicleRoad>(DentableCarPrefab());
        PlayerVehicleDestructable body = car.GetComponent<PlayerVehicleDestructable>();
        Rigidbody rigidbody = car.GetComponent<Rigidbody>();
        GameObject wall = new GameObject("Wall");
        // A 10 × 3 × 1 wall 5 units ahead on +z, the direction the head-on crashes move in.
        wall.transform.position = new Vector3(0f, 0f, 5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(10f, 3f, 1f);
        Enter(car, player);
        // Full throttle stays held so the rear torque can be read after the crashes.
        ReInput.players.GetPlayer(0).SetAxis("Acceleration", 1f);
        // Each crash sets the velocity, then starts and ends one contact with the wall at the same
        // moment, with no step in between.
        void Crash(Vector3 velocity)
        {
            rigidbody.velocity = velocity;
            Engine.BeginContact(car.GetComponent<BoxCollider>(), wall.GetComponent<BoxCollider>());
            Engine.EndContact(car.GetComponent<BoxCollider>(), wall.GetComponent<BoxCollider>());
        }

        // A 15 m/s head-on hit costs the cap of ten: 100 down to 90.
        Crash(new Vector3(0f, 0f, 15f));
        Assert.Equal(90, body.GetHealth());
        Crash(new Vector3(0f, 0f, 15f)); // within half a second of the last
        Engine.Step(30);
        Crash(new Vector3(0f, 0f, -15f)); // backing away from it
        Crash(new Vector3(15f, 0f, 0f)); // grazing along it
        // None of the three hits after the first changed health: the repeat came too soon, one
        // moved away from the wall and one moved along it.
        Assert.Equal(90, body.GetHealth());
        Engine.Step(30);
        // A slow 3 m/s hit after the half-second gap costs 3, below the cap: 90 down to 87.
        Crash(new Vector3(0f, 0f, 3f));
        Assert.Equal(87, body.GetHealth());
        // At 87 health the full 900 torque is still applied.
        Assert.Equal(900f, Math.Abs(car.GetComponent<PlayerVehicleRoadMovement>().GetAxleInfos()[1].leftWheel.motorTorque));

        // Six capped 20 m/s hits, each half a second apart: 87 − 6 × 10 = 27.
        for (int i = 0; i < 6; i++)
        {
            Engine.Step(30);
            Crash(new Vector3(0f, 0f, 20f));
        }
        Engine.Step(2);

        Assert.Equal(27, body.GetHealth());
        // At 27 health the torque is 720, four fifths of 900.
        Assert.Equal(720f, Math.Abs(car.GetComponent<PlayerVehicleRoadMovement>().GetAxleInfos()[1].leftWheel.motorTorque), 3);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void RepairShopShutsItsShutterBehindADrivenCarRepairsItWhileHeldStillThenOpensAgain()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerVehicleRoad car = Spawn<PlayerVehicleRoad>(DentableCarPrefab());
        PlayerVehicleDestructable body = car.GetComponent<PlayerVehicleDestructable>();
        Enter(car, player);
        // 40 damage leaves 60 health, which the repair brings back to 100.
        body.ServerDamage(40, false);
        GameObject go = new GameObject("RepairShop");
        go.SetActive(false);
        VehicleRepairShop shop = go.AddComponent<VehicleRepairShop>();
        ShutterDoor shutter = Child(go, "Shutter", Vector3.zero).gameObject.AddComponent<ShutterDoor>();
        Set(shop, "shutterDoor", shutter);
        Set(shop, "shutterDoorTrigger", Trigger(go, "Door", 0f));
        Set(shop, "shutterDoorSensorTrigger", Trigger(go, "Sensor", -3f));
        Set(shop, "repairTrigger", Trigger(go, "Bay", 4f));
        Set(shop, "repairTime", 2f);
        // As with the phone box, the shop is switched on only after its fields are set.
        go.SetActive(true);
        Engine.Step(1);
        Collider carCollider = car.GetComponent<BoxCollider>();
        // Finds a zone's trigger collider by the child name Trigger gave it.
        Collider Zone(string name) => go.transform.Find(name).GetComponent<Collider>();

        // Touching the door trigger raises the shutter: one second later it is open with a y scale
        // of 0.
        Engine.BeginContact(carCollider, Zone("Door"));
        Engine.Step(60);
        Assert.True(shutter.IsOpen() && shutter.transform.localScale.y == 0f);
        // The car reaches the bay and leaves the door zone at the same moment, which lets the
        // shutter close behind it.
        Engine.BeginContact(carCollider, Zone("Bay"));
        Engine.EndContact(carCollider, Zone("Door"));
        // At 1.5 a second the scale goes from 0 to 1 in about two thirds of a second, which leaves
        // the rest of the second for the repair to begin.
        Engine.Step(60); // the shutter rolls down (1.5 a second), then the repair starts

        Assert.True(shutter.IsClosed() && Mathf.Approximately(shutter.transform.localScale.y, 1f));
        // Health is already back to 100 while the car is still held in place.
        Assert.Equal(100, body.GetHealth());
        Assert.True(car.IsLockedMovement());
        // Two more seconds, the repairTime, end the lock and reopen the shutter.
        Engine.Step(120);
        Assert.False(car.IsLockedMovement());
        Assert.True(shutter.IsOpen());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void BoatOnTheWaterIsPushedAheadAndTurnsToTheRewiredSteerButNotOnceItsMotorIsOutOfTheWater()
    {
        PlayerController player = HostPlayerWithCharacter();
        GameObject sea = new GameObject("Sea");
        // Flat water at height 1.
        sea.transform.position = new Vector3(0f, 1f, 0f);
        NWH.DWP2.WaterData.FlatWaterDataProvider water = sea.AddComponent<NWH.DWP2.WaterData.FlatWaterDataProvider>();
        PlayerBoat boat = Spawn<PlayerBoat>(RegisteredPrefab("Boat", go =>
        {
            // PlayerBoatMovement and the Rigidbody are fetched, not added, so the boat component
            // is relied on to bring them.
            go.AddComponent<PlayerBoat>();
            Seats(go, 1);
            NWH.DWP2.WaterObjects.WaterObject hull = go.AddComponent<NWH.DWP2.WaterObjects.WaterObject>();
            hull.waterDataProvider = water; // floating in the sea
            PlayerBoatMovement movement = go.GetComponent<PlayerBoatMovement>();
            Set(movement, "mainWaterObject", hull);
            // One motor point 0.5 below and 2 behind the hull's origin.
            Set(movement, "motorTransforms", new[] { new PlayerBoatMotor { motorTransform = Child(go, "Motor", new Vector3(0f, -0.5f, -2f)) } });
            Set(movement, "propellas", new PlayerBoatPropella[0]);
            Set(movement, "accelerationWaterParticles", new BaseParticle[0]);
        }));
        Rigidbody rigidbody = boat.GetComponent<Rigidbody>();
        Enter(boat, player);
        Assert.True(boat.IsEngineOn());

        Player rewired = ReInput.players.GetPlayer(0);
        rewired.SetAxis("Acceleration", 1f);
        // Full throttle and full right steering.
        rewired.SetAxis("SteerAxis", 1f);
        Engine.Step(30);

        Assert.True(boat.GetPlayerBoatMovement().GetCurrentSpeed() > 1f);
        Assert.True(rigidbody.angularVelocity.y > 0.1f); // a right turn
        // At y = 3 the motor point sits at 2.5, clear of the water at 1.
        boat.transform.position = new Vector3(0f, 3f, 0f); // lifted clear of the sea
        Vector3 velocity = rigidbody.velocity;
        Engine.Step(10);
        // Exact equality: nothing in these ten steps changes the velocity once the motor is out of
        // the water.
        Assert.Equal(velocity, rigidbody.velocity);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PlaneGathersSpeedOnTheThrottleAndPastLiftSpeedClimbsAndTurnsWhereThePlayerLooks()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerPlane plane = Spawn<PlayerPlane>(RegisteredPrefab("Plane", go =>
        {
            go.AddComponent<PlayerPlane>();
            // The plane's movement component is added here.
            go.AddComponent<PlayerPlaneMovement>();
            Seats(go, 1);
        }));
        PlayerPlaneMovement movement = plane.GetComponent<PlayerPlaneMovement>();
        Rigidbody rigidbody = plane.GetComponent<Rigidbody>();
        Enter(plane, player);
        Player rewired = ReInput.players.GetPlayer(0);
        rewired.SetAxis("Acceleration", 1f);

        Engine.Step(60); // 10 a second faster each second
        // Sixty steps at 10 a second per second give about 10.
        Assert.InRange(movement.GetCurrentSpeed(), 9.5f, 10.5f);
        // No climb while below lift speed.
        Assert.Equal(0f, rigidbody.velocity.y);

        rewired.SetAxis("LookDeltaX", 1f); // the camera turns right and up
        rewired.SetAxis("LookDeltaY", 1f);
        // Ten steps of look input, then released. The climb and heading checks come after the
        // release.
        Engine.Step(10);
        rewired.SetAxis("LookDeltaX", 0f);
        rewired.SetAxis("LookDeltaY", 0f);
        Engine.Step(120);
        // Three seconds of throttle so far, so about 30.
        Assert.InRange(movement.GetCurrentSpeed(), 30f, 32f);
        Assert.True(rigidbody.velocity.y > 5f);
        // A heading between 10 and 90 degrees means it has turned right.
        Assert.InRange(plane.transform.eulerAngles.y, 10f, 90f);

        // Five more seconds at the same rate would reach 80. The top speed holds it near 50
        // instead.
        Engine.Step(300);
        Assert.InRange(movement.GetCurrentSpeed(), 50f, 50.25f); // its top speed (a step over it falls back)
        Assert.Empty(exceptions);
    }

    [Fact]
    public void HelicopterSpinsItsRotorUpBeforeItLiftsThenRisesAndFliesOnTheRewiredAxes()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerHelicopter helicopter = Spawn<PlayerHelicopter>(RegisteredPrefab("Helicopter", go =>
        {
            go.AddComponent<PlayerHelicopter>();
            Seats(go, 1);
            // The interaction's camera focus is a CameraFocusVehicle on the helicopter itself.
            Set(go.GetComponent<ActionEnterExitInteract>(), "cameraFocus", go.AddComponent<CameraFocusVehicle>());
        }));
        PlayerHelicopterMovement movement = helicopter.GetPlayerHelicopterMovement();
        Rigidbody rigidbody = helicopter.GetComponent<Rigidbody>();
        Enter(helicopter, player);
        Player rewired = ReInput.players.GetPlayer(0);
        rewired.SetAxis("VehicleHeight", 1f);
        // Both axes are held full from the start.
        rewired.SetAxis("Acceleration_Alt", 1f);

        Engine.Step(180); // 3 s: the rotor is at 1200 of the 1400 it lifts at
        Assert.InRange(movement.GetCurrentPropellerSpeed(), 1150f, 1250f);
        // Below the lifting speed the helicopter does not move at all.
        Assert.Equal(Vector3.zero, rigidbody.velocity);

        // At 400 a second the rotor reaches 1400 at 3.5 s, inside this extra second.
        Engine.Step(60);
        Assert.True(rigidbody.velocity.y > 0f);
        Assert.True(rigidbody.velocity.z > 0f);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ParkedSceneCarBoardedIsReplacedByANetworkedCopyThatKeepsItsDentsAndPaintAndTakesTheDriver()
    {
        PlayerController player = HostPlayerWithCharacter();
        GameObject prefab = DentableCarPrefab();
        // Colour is added to the dentable car so that both dents and paint can be carried over.
        prefab.AddComponent<PlayerVehicleCustomizeColour>();
        // Instantiate, not the network spawn, places a scene car at (3, 0, 7) turned 90 degrees.
        GameObject parked = UnityEngine.Object.Instantiate(prefab, new Vector3(3f, 0f, 7f), Quaternion.Euler(0f, 90f, 0f));
        Engine.Step(2);
        PlayerVehicle original = parked.GetComponent<PlayerVehicle>();
        // 25 damage leaves 75 health. This damage and the blue paint are both set on the scene car
        // before anyone boards.
        original.GetComponent<PlayerVehicleDestructable>().ServerDamage(25, false);
        ((PlayerVehicleCustomizeColour)original.GetVehicleCustomize()).SetPrimaryColour(Color.blue);

        // Entering the scene car makes the networked copy and seats the player in it.
        Enter(original, player);

        // The player's transform belongs to the vehicle they drive, which is how the copy is
        // found.
        PlayerVehicle copy = player.GetPlayerTransform().GetComponent<PlayerVehicle>();
        Assert.NotSame(original, copy);
        Assert.False(parked.activeSelf);
        Assert.Null(original.GetDriverPlayerController());
        Assert.Same(player, copy.GetDriverPlayerController());
        // The copy reports IsOrignalObject as false.
        Assert.False(copy.GetWorldDynamicObject().IsOrignalObject());
        Assert.Equal(new Vector3(3f, 0f, 7f), copy.transform.position);
        Assert.Equal(75, copy.GetComponent<PlayerVehicleDestructable>().GetHealth());
        Assert.Equal(Color.blue, ((PlayerVehicleCustomizeColour)copy.GetVehicleCustomize()).GetPrimaryColour());
        // 330 steps is five and a half seconds, by which time the scene car has been destroyed.
        Engine.Step(330);
        Assert.False(original); // gone five seconds later
        Assert.Empty(exceptions);
    }

    [Fact]
    public void VehiclesOutOfReachOfEveryPlayerRestOnceStillForThreeSecondsAndWakeWhenOneComesNear()
    {
        HostPlayerWithCharacter(); // standing at the origin
        GameObject prefab = RegisteredPrefab("Car", go => BuildCar(go));
        // 3 units from the player, within reach.
        Rigidbody near = Spawn<PlayerVehicleRoad>(prefab, new Vector3(3f, 0f, 0f)).GetComponent<Rigidbody>();
        // 40 units away, far out of reach.
        Rigidbody far = Spawn<PlayerVehicleRoad>(prefab, new Vector3(40f, 0f, 0f)).GetComponent<Rigidbody>();
        Engine.Step(5);
        Assert.False(near.isKinematic);
        Assert.True(far.isKinematic);

        near.transform.position = new Vector3(0f, 0f, 6.5f); // pushed just out of its reach of 5
        near.velocity = new Vector3(0f, 0f, 0.5f);
        // Five seconds out of reach but still rolling at 0.5, so it stays awake.
        Engine.Step(300);
        Assert.False(near.isKinematic); // still rolling
        near.velocity = Vector3.zero;
        // Two and a half seconds still, not yet three.
        Engine.Step(150);
        Assert.False(near.isKinematic);
        // Three and a half seconds still, so now it rests.
        Engine.Step(60);
        Assert.True(near.isKinematic);

        // 4 units from the player, inside the reach of 5, so it wakes within five steps.
        far.transform.position = new Vector3(4f, 0f, 0f);
        Engine.Step(5);
        Assert.False(far.isKinematic);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PassengerTakesTheNextSeatAndStaysWhenTheDriverLeavesAndAFullCarTurnsAwayAThird()
    {
        PlayerController driver = HostPlayerWithCharacter();
        PlayerController passenger = LocalPlayer(1);
        PlayerController third = LocalPlayer(2);
        PlayerVehicleRoad car = Car();
        ActionEnterExitInteract seats = car.GetActionEnterExitInteract();

        Enter(car, driver);
        // The second player to enter gets seat 1.
        Enter(car, passenger);
        Assert.Same(driver, car.GetDriverPlayerController());
        Assert.Same(passenger, seats.GetSeat(1).GetOccupier());
        // Both seats are taken: the third player is not offered entry, and trying anyway leaves
        // the count at 2.
        Assert.False(seats.IsAvaliableToEnter(third));
        Enter(car, third);
        Assert.Equal(2, seats.GetControllersInVehicleCount());

        // The driver leaves: the engine stops and the passenger keeps seat 1.
        seats.RequestExit(driver);
        Engine.Step(2);
        Assert.Null(car.GetDriverPlayerController());
        Assert.False(car.IsEngineOn());
        Assert.Same(passenger, seats.GetSeat(1).GetOccupier());
        // The third player now takes the freed driver's seat, and with a driver in place the
        // engine starts again.
        Enter(car, third);
        Assert.Same(third, car.GetDriverPlayerController()); // the free driver's seat
        Assert.Same(third, seats.GetDriversSeat().GetOccupier());
        Assert.True(car.IsEngineOn());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void PaintShopShutsBehindTheOwnerInTheirCarPaintsItTheChosenColourChargesAndSavesItThenLetsItOut()
    {
        // 80 money. The colour costs 50, leaving 30.
        PlayerController player = HostPlayerWithCharacter(money: 80);
        PlayerVehicle carPrefab = PaintableCarPrefab("3f2c7c1e-5a7d-4d0b-9c1a-2b8e6f4d1a01").GetComponent<PlayerVehicle>();
        // A BoxCollider on the prefab gives the spawned car a collider for the shop triggers.
        carPrefab.gameObject.AddComponent<BoxCollider>();
        player.GetPlayerControllerUnlocker().UnlockVehicle(carPrefab);
        PlayerVehicle car = Spawn<PlayerVehicle>(carPrefab.gameObject, new Vector3(0f, 0f, -10f));
        // The car is made the player's personal vehicle and the player drives it, so owner and
        // driver are the same.
        player.GetPlayerControllerEmployment().SetPersonalVehicle(car);
        Enter(car, player);

        GameObject displayPrefab = new GameObject("CustomizeDisplay");
        displayPrefab.AddComponent<PlayerVisibilityRenderer>();
        Set(displayPrefab.AddComponent<VehicleCustomizeShopDisplay>(), "vehiclePivotTransform", displayPrefab.transform);
        // The display prefab is registered under the key that the shop's AssetReference names.
        Engine.AddResource("CustomizeDisplay", displayPrefab);
        GameObject go = new GameObject("PaintShop");
        go.SetActive(false);
        VehicleCustomizeShop shop = go.AddComponent<VehicleCustomizeShop>();
        ShutterDoor shutter = Child(go, "Shutter", Vector3.zero).gameObject.AddComponent<ShutterDoor>();
        Set(shop, "shutterDoor", shutter);
        Set(shop, "shutterDoorTrigger", Trigger(go, "Door", 0f));
        Set(shop, "shutterSensorTrigger", Trigger(go, "Sensor", -3f));
        Set(shop, "vehicleTriggerEvent", Trigger(go, "Bay", 4f));
        GameObject notice = Child(go, "Notice", Vector3.zero).gameObject;
        notice.AddComponent<BoxCollider>().isTrigger = true;
        Set(shop, "notificationTrigger", notice.AddComponent<VehicleTriggerEventNetworked>());
        Set(shop, "customizeShopDisplayPrefab", new AssetReference("CustomizeDisplay"));
        // Switched on only after its fields are set, as with the other buildings.
        go.SetActive(true);
        Engine.Step(1);
        Collider carCollider = car.GetComponent<BoxCollider>();
        Collider Zone(string name) => go.transform.Find(name).GetComponent<Collider>();

        // As at the repair shop: the door opens, the car moves into the bay and leaves the door.
        // The 180 steps let the shutter close and the shop start.
        Engine.BeginContact(carCollider, Zone("Door"));
        Engine.Step(60);
        Assert.True(shutter.IsOpen());
        Engine.BeginContact(carCollider, Zone("Bay"));
        Engine.EndContact(carCollider, Zone("Door"));
        Engine.Step(180);

        Assert.True(shutter.IsClosed());
        Assert.True(shop.InUse());
        Assert.True(car.IsLockedMovement());
        // The display is looked up in the scene. SetColour then Buy make the player's choice and
        // the payment.
        VehicleCustomizeShopDisplay display = UnityEngine.Object.FindObjectOfType<VehicleCustomizeShopDisplay>();
        display.SetColour(Color.green);
        display.Buy(player);
        Engine.Step(60);

        Assert.Equal(Color.green, ((PlayerVehicleCustomizeColour)car.GetVehicleCustomize()).GetPrimaryColour());
        Assert.Equal(30, player.GetPlayerControllerEmployment().GetLocalMoney());
        // The saved customisation for the prefab now holds green.
        Assert.Equal(Color.green, (Color)((VehicleCustomizeColourData)player.GetPlayerPersistentData().VehiclesData.GetUnlockedData(carPrefab).CustomizeData).primaryColor);
        Assert.False(shop.InUse());
        // The display object has been destroyed.
        Assert.False(display);
        Assert.False(car.IsLockedMovement());
        Assert.True(shutter.IsOpen());
        Assert.Empty(exceptions);
    }

    // Two presses of the horn button: a plain horn sounds while it is held, a toggling one starts on the first press
    // and stops on the next.
    [Theory]
    [InlineData(false, new[] { true, false, true, false })]
    [InlineData(true, new[] { true, false })]
    public void HornFollowsTheHornButton(bool toggle, bool[] sounding)
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerVehicleRoad car = Spawn<PlayerVehicleRoad>(RegisteredPrefab("Car", go =>
        {
            BuildCar(go);
            // bHornToggle is set on the prefab before the car is spawned.
            Set(go.GetComponent<PlayerVehicleRoad>(), "bHornToggle", toggle);
        }));
        var horn = new List<bool>();
        // Records each state that onHornStateChanged reports, in order.
        car.onHornStateChanged.AddCallback(on => horn.Add(on));
        Enter(car, player);

        // Press, release, press, release, five steps each. A plain horn reports on, off, on, off;
        // a toggling one reports on at the first press and off at the second.
        foreach (bool held in new[] { true, false, true, false })
        {
            ReInput.players.GetPlayer(0).SetButton("Horn", held);
            Engine.Step(5);
        }

        Assert.Equal(sounding, horn);
    }

    [Fact]
    public void ACarsHitchTakesOneTrailerAndASecondTrailerTouchingItStaysLoose()
    {
        HostPlayer(0);
        PlayerVehicleRoad car = Spawn<PlayerVehicleRoad>(RegisteredPrefab("Car", go =>
        {
            BuildCar(go);
            // The hitch trigger sits 2.5 behind the car and each trailer's hook 2.5 ahead of it,
            // so a trailer at z = -5 brings the hook to the hitch.
            Child(go, "Hitch", new Vector3(0f, 0f, -2.5f)).gameObject.AddComponent<PlayerVehicleTrailerConnector>().GetComponent<SphereCollider>().isTrigger = true;
        }));
        GameObject trailerPrefab = RegisteredPrefab("Trailer", go =>
        {
            BuildCar(go);
            Child(go, "Hook", new Vector3(0f, 0f, 2.5f)).gameObject.AddComponent<PlayerVehicleTrailerConnectorPart>();
        });
        PlayerVehicleTrailerConnectorPart first = Spawn<PlayerVehicleRoad>(trailerPrefab, new Vector3(0f, 0f, -5f)).GetComponentInChildren<PlayerVehicleTrailerConnectorPart>();
        // The second trailer stands 1 unit to the side of the first.
        PlayerVehicleTrailerConnectorPart second = Spawn<PlayerVehicleRoad>(trailerPrefab, new Vector3(1f, 0f, -5f)).GetComponentInChildren<PlayerVehicleTrailerConnectorPart>();
        Engine.Step(200); // past the hitch's wait after the start
        Collider hitch = car.GetComponentInChildren<PlayerVehicleTrailerConnector>().GetComponent<Collider>();

        // The first contact hitches the first trailer. A second contact on the same hitch one step
        // later leaves the second trailer loose.
        Engine.BeginContact(hitch, first.GetComponent<Collider>());
        Engine.Step(1);
        Engine.BeginContact(hitch, second.GetComponent<Collider>());
        Engine.Step(1);

        Assert.True(first.IsConnected());
        Assert.False(second.IsConnected());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ATrailerHitchesBehindALooseTrailer()
    {
        HostPlayer(0);
        GameObject trailerPrefab = RegisteredPrefab("Trailer", go =>
        {
            BuildCar(go);
            // Each of these trailers has a hook at the front and a hitch at the back.
            go.AddComponent<PlayerVehicleTrailerControlGeneral>();
            Child(go, "Hook", new Vector3(0f, 0f, 2.5f)).gameObject.AddComponent<PlayerVehicleTrailerConnectorPart>();
            Child(go, "Hitch", new Vector3(0f, 0f, -2.5f)).gameObject.AddComponent<PlayerVehicleTrailerConnector>().GetComponent<SphereCollider>().isTrigger = true;
        });
        PlayerVehicleRoad front = Spawn<PlayerVehicleRoad>(trailerPrefab);
        // The rear trailer's hook at z = -2.5 meets the front trailer's hitch.
        PlayerVehicleRoad rear = Spawn<PlayerVehicleRoad>(trailerPrefab, new Vector3(0f, 0f, -5f));
        Engine.Step(200); // past the hitch's wait after the start
        PlayerVehicleTrailerConnector hitch = front.GetComponentInChildren<PlayerVehicleTrailerConnector>();

        Engine.BeginContact(hitch.GetComponent<Collider>(), rear.GetComponentInChildren<PlayerVehicleTrailerConnectorPart>().GetComponent<Collider>());
        Engine.Step(1);

        Assert.Same(rear, hitch.GetConnectedVehicle());
        // Hitching behind a trailer does not set rear's parent vehicle.
        Assert.Null(rear.GetComponent<PlayerVehicleTrailerControl>().GetParentVehicle());
        Assert.Empty(exceptions);
    }

    [Fact]
    public void ATrailerHitchedToADrivenCarOnTheHostKnowsItsLayerAndDriverAndStaysHitchedForTheNextDriver()
    {
        PlayerController player = HostPlayerWithCharacter();
        PlayerVehicleRoad car = Spawn<PlayerVehicleRoad>(RegisteredPrefab("Car", go =>
        {
            BuildCar(go);
            Child(go, "Hitch", new Vector3(0f, 0f, -2.5f)).gameObject.AddComponent<PlayerVehicleTrailerConnector>().GetComponent<SphereCollider>().isTrigger = true;
        }));
        PlayerVehicleTrailerControl trailer = Spawn<PlayerVehicleRoad>(RegisteredPrefab("Trailer", go =>
        {
            BuildCar(go);
            go.AddComponent<PlayerVehicleTrailerControlGeneral>();
            Child(go, "Hook", new Vector3(0f, 0f, 2.5f)).gameObject.AddComponent<PlayerVehicleTrailerConnectorPart>();
        }), new Vector3(0f, 0f, -5f)).GetComponent<PlayerVehicleTrailerControl>();
        Engine.Step(200); // past the hitch's wait after the start
        Enter(car, player);

        Engine.BeginContact(car.GetComponentInChildren<PlayerVehicleTrailerConnector>().GetComponent<Collider>(),
            trailer.GetComponentInChildren<PlayerVehicleTrailerConnectorPart>().GetComponent<Collider>());
        Engine.Step(1);
        // Layer 1 for a trailer hitched straight to the car, with the car's driver as its driver.
        Assert.Equal(1, trailer.GetConnectedLayer());
        Assert.Same(player, trailer.GetConnectedDriver());

        // The driver leaves and re-enters, and the hitch, layer and driver are checked again.
        car.GetActionEnterExitInteract().RequestExit(player);
        Engine.Step(2);
        Enter(car, player);

        Assert.True(trailer.IsConnected());
        Assert.Equal(1, trailer.GetConnectedLayer());
        Assert.Same(player, trailer.GetConnectedDriver());
        Assert.Empty(exceptions);
    }
}
