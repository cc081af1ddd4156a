using System;
using System.Collections.Generic;
using System.Reflection;
using HawkNetworking;
using Rewired;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using Xunit;

public class DrivingTests : GameTest
{
    public DrivingTests()
    {
        // The platform instance marks the application as quitting when it is destroyed (in the game only at quit);
        // the world's reset destroys it, so the flag is cleared for the next one, which maps the new Rewired players.
        typeof(PlatformInstance).GetField("bApplicationQuitting", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
    }

    static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent.transform, false);
        child.localPosition = localPosition;
        return child;
    }

    // The host's player with the character the gamemode would spawn for it (and its gameplay camera), from the
    // start's prefabs.
    static PlayerController Driver(int money = 0)
    {
        Prefabs.Register();
        PlayerController player = HostPlayer(money);
        player.ServerSpawnPlayerCharacter(Resources.Load<GameObject>("Game/Prefabs/Player/Characters/PlayerCharacter.prefab").GetComponent<PlayerCharacter>());
        Engine.Step(30);
        return player;
    }

    // A vehicle prefab: built inactive (as an asset never wakes), registered under its asset id as a network prefab.
    static GameObject Prefab(string name, Action<GameObject> build)
    {
        GameObject holder = new GameObject(name + " prefab");
        holder.SetActive(false);
        GameObject go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        build(go);
        string assetId = go.GetComponent<HawkNetworkBehaviour>().GetAssetIdRaw();
        Engine.AddResource(assetId, go);
        HawkNetworkManager.DefaultInstance.RegisterPrefabs(new[] { new AssetReference(assetId) });
        return go;
    }

    static T Spawn<T>(GameObject prefab, Vector3 position = default) where T : HawkNetworkBehaviour
    {
        T spawned = null;
        NetworkPrefab.SpawnNetworkPrefab(prefab, x => spawned = (T)x, position, Quaternion.identity);
        Engine.Step(1);
        return spawned;
    }

    static void Seats(GameObject vehicle, int count)
    {
        ActionEnterExitInteract interact = vehicle.GetComponent<ActionEnterExitInteract>() ?? vehicle.AddComponent<ActionEnterExitInteract>();
        PlayerSeat[] seats = new PlayerSeat[count];
        for (int i = 0; i < count; i++)
        {
            seats[i] = Child(vehicle, "Seat " + i, new Vector3(i % 2 == 0 ? -0.5f : 0.5f, 0.5f, -i / 2)).gameObject.AddComponent<PlayerSeat>();
            Set(seats[i], "seatExitTransform", Child(vehicle, "Exit " + i, new Vector3(i % 2 == 0 ? -2f : 2f, 0f, -i / 2)));
        }
        VehicleSeatAllocation allocation = new VehicleSeatAllocation();
        Set(allocation, "playerSeats", seats);
        Set(interact, "seatAllocation", allocation);
    }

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
        PlayerVehicleRoadMovement movement = car.AddComponent<PlayerVehicleRoadMovement>();
        car.AddComponent<PlayerVehicleRoadInput>();
        Seats(car, 2);
        Set(movement, "axleInfos", new List<AxleInfo>
        {
            new AxleInfo { leftWheel = Wheel(car, -1f, 1.5f), rightWheel = Wheel(car, 1f, 1.5f), bSteering = true, bMotor = frontWheelDrive },
            new AxleInfo { leftWheel = Wheel(car, -1f, -1.5f), rightWheel = Wheel(car, 1f, -1.5f), bMotor = !frontWheelDrive, bHandbrake = true },
        });
    }

    static PlayerVehicleRoad Car(bool frontWheelDrive = false) =>
        Spawn<PlayerVehicleRoad>(Prefab("Car", go => BuildCar(go, frontWheelDrive)));

    static void Enter(PlayerVehicle vehicle, PlayerController player)
    {
        vehicle.GetActionEnterExitInteract().RequestEnter(player);
        Engine.Step(2);
    }

    [Fact]
    public void DriverEntersTheCarAndTheRewiredAxesTurnTheFrontWheelsDriveTheRearAndPushTheBodyUpAHill()
    {
        PlayerController player = Driver();
        PlayerVehicleRoad car = Car();
        PlayerVehicleRoadMovement movement = car.GetComponent<PlayerVehicleRoadMovement>();
        car.transform.rotation = Quaternion.Euler(-10f, 0f, 0f); // nose up a slope: the hill start pushes

        Enter(car, player);
        Assert.Same(player, car.GetDriverPlayerController());
        Assert.Same(player, car.GetActionEnterExitInteract().GetDriversSeat().GetOccupier());
        Assert.Same(car.transform, player.GetPlayerTransform());
        Assert.True(car.IsEngineOn());
        Assert.False(player.GetPlayerCharacter().GetPlayerCharacterInput().IsControlsEnabled());

        Player rewired = ReInput.players.GetPlayer(0);
        rewired.SetAxis("Acceleration", 1f);
        rewired.SetAxis("SteerAxis", -0.5f);
        Engine.Step(10);

        AxleInfo front = movement.GetAxleInfos()[0], rear = movement.GetAxleInfos()[1];
        Assert.InRange(front.leftWheel.steerAngle, -15f, -14f); // half of 30 degrees, a little less at speed
        Assert.Equal(front.leftWheel.steerAngle, front.rightWheel.steerAngle);
        Assert.Equal(0f, rear.leftWheel.steerAngle);
        // No ground under the wheels here: the airborne driven wheels get the torque against their spin.
        Assert.Equal(900f, Math.Abs(rear.rightWheel.motorTorque));
        Assert.Equal(0f, front.leftWheel.motorTorque);
        Assert.True(movement.GetCurrentSpeed() > 1f);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DriverLeavingAtTheSeatsExitStopsTheEngineAndBrakesTheDrivenWheels()
    {
        PlayerController player = Driver();
        PlayerVehicleRoad car = Car();
        PlayerVehicleRoadMovement movement = car.GetComponent<PlayerVehicleRoadMovement>();
        Enter(car, player);
        ReInput.players.GetPlayer(0).SetAxis("Acceleration", 1f);
        Engine.Step(5);

        PlayerCharacter character = player.GetPlayerCharacter();
        car.GetActionEnterExitInteract().RequestExit(player);
        Assert.Equal(new Vector3(-2f, 0f, 0f), character.GetPlayerBody().GetCenterFeetPosition()); // set down at the seat's exit
        Engine.Step(2);

        Assert.Null(car.GetDriverPlayerController());
        Assert.False(car.IsEngineOn());
        Assert.False(car.IsVehicleEnabled());
        Assert.Same(character.GetPlayerTransform(), player.GetPlayerTransform());
        Assert.True(character.GetPlayerCharacterInput().IsControlsEnabled());
        AxleInfo rear = movement.GetAxleInfos()[1];
        Assert.Equal(0f, rear.leftWheel.motorTorque);
        Assert.Equal(30000f, rear.leftWheel.brakeTorque);
        Assert.Empty(exceptions);
    }

    [Fact]
    public void DriverOpeningAMenuLeavesTheCarWithoutThrottle()
    {
        PlayerController player = Driver();
        PlayerVehicleRoad car = Car(frontWheelDrive: true);
        PlayerVehicleRoadMovement movement = car.GetComponent<PlayerVehicleRoadMovement>();
        Enter(car, player);

        // The pause menu and the other full-screen menus take the gameplay input, which resets the held input.
        player.GetPlayerControllerInputManager().DisableGameplayInput(this);
        Engine.Step(5);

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
        HostPlayer(0);
        PlayerVehicleMovement movement = Car().GetVehicleMovementBase();
        PlayerVehicleRoadMovement road = (PlayerVehicleRoadMovement)movement;
        movement.GetRigidbody().velocity = new Vector3(0f, 0f, mph / 2.23693629f);
        if (inWater)
            movement.OnEnteredWater(new GameObject("Lake").AddComponent<Water>(), null);

        road.SimulateVehicleInput(new VehicleRoadInput { acceleration = acceleration, steering = steering, bHandbrake = handbrake });

        AxleInfo front = road.GetAxleInfos()[0], rear = road.GetAxleInfos()[1];
        Assert.Equal(rearTorque, Math.Abs(rear.leftWheel.motorTorque), 3);
        Assert.Equal(rearBrake, rear.rightWheel.brakeTorque);
        Assert.Equal(frontSteer, front.leftWheel.steerAngle, 3);
    }
}
