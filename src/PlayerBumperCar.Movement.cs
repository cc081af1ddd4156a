/*
 * Drives a bumper car on the server and shares its throttle with every peer for the engine sound.
 * FixedUpdate_Special runs SimulateMovement only on the server, and only while the PlayerBumperCar
 * has a driver; that step writes the clamped throttle into carUpdate. UpdateCarUpdate then runs at
 * most every 0.1 seconds and only while the engine is on: it feeds throttle times Speed to the
 * sound component and, on the server, broadcasts carUpdate. Clients overwrite carUpdate in
 * ClientCarUpdate, so their sound follows the last received value.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerBumperCarMovement : PlayerVehicleMovement
{
    /// <summary>
    /// Scales both the sound input and the velocity: at full throttle 1 with a 0.02 s fixed step
    /// the car moves at 1 × 500 × 0.02 = 10 units per second.
    /// </summary>
    private const float Speed = 500f;
    /// <summary>
    /// Degrees per second of yaw at full steering input.
    /// </summary>
    private const float SteerSpeed = 100f;
    private const float UpdateInterval = 0.1f;
    private byte RPC_CLIENT_CAR_UPDATE;
    private PlayerBumperCarInput carInput;
    private PlayerBumperCar bumperCar;
    private PlayerBumperCarSound bumperSound;

    private float updateTime;
    private BumperCarUpdate carUpdate;

    protected override void Awake()
    {
        base.Awake();

        bumperCar = GetComponent<PlayerBumperCar>();
        carInput = GetComponent<PlayerBumperCarInput>();
        bumperSound = GetComponent<PlayerBumperCarSound>();
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_CAR_UPDATE = networkObject.RegisterRPC(ClientCarUpdate);
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer() && bumperCar && bumperCar.GetDriverPlayerController())
        {
            SimulateMovement(carInput.GetLatestInput());
        }

        UpdateCarUpdate();
    }

    private void UpdateCarUpdate()
    {
        // Each peer throttles on its own clock, and the timestamp is taken before the engine
        // check.
        if (Time.time - updateTime < UpdateInterval)
        {
            return;
        }

        updateTime = Time.time;

        if (!bumperCar || !bumperCar.IsEngineOn())
        {
            return;
        }

        if (networkObject != null)
        {
            if (bumperSound)
            {
                bumperSound.SetCurrentSpeed(carUpdate.currentSpeedInput * Speed);
            }

            if (networkObject.IsServer())
            {
                networkObject.SendRPCUnreliable(RPC_CLIENT_CAR_UPDATE, RPCRecievers.All, carUpdate.SerializeNonAlloc());
            }
        }
    }

    private void SimulateMovement(BumperCarInput input)
    {
        if (!rigidbody)
        {
            return;
        }

        // Yaw about world up by steering × 100 × fixed step degrees, e.g. 2 degrees per step at
        // full steering and 0.02 s.
        var steeringRotationDelta = Quaternion.AngleAxis(input.steering * SteerSpeed * Time.fixedDeltaTime, Vector3.up);
        rigidbody.MoveRotation(rigidbody.rotation * steeringRotationDelta);

        var acceleration = input.acceleration;
        // Negative throttle is dropped, so the car has no reverse drive.
        if (acceleration < 0)
        {
            acceleration = 0;
        }

        carUpdate.currentSpeedInput = acceleration;

        var velocity = transform.forward * acceleration * Speed * Time.fixedDeltaTime;
        // Keeps the current vertical speed so gravity still acts, while the horizontal velocity is
        // replaced outright each step.
        velocity.y = rigidbody.velocity.y;
        rigidbody.velocity = velocity;
    }

    private void ClientCarUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        carUpdate = carUpdate.Deserialize(reader.ReadBytesAndSize());
    }
}
