/*
 * Moves a hovercraft on the server with acceleration forces and a yaw torque, and shares its speed
 * so every peer can drive the engine sound. FixedUpdate_Special runs SimulateMovement only on the
 * server, using the latest input. Update_Special, also server-only, sends every 0.1 seconds the
 * horizontal speed divided by topSpeed to the other peers and sets the server's own sound. Clients
 * store that ratio in ClientUpdate, and GetCurrentSpeed multiplies it back by topSpeed. Enabling
 * or disabling the vehicle swaps the physics material on every child collider, and optimization
 * toggles the water objects.
 */
using UnityEngine;
using HawkNetworking;
using NWH.DWP2.WaterObjects;

/// <summary>
/// Network message holding speed as a fraction of topSpeed, written as a compressed input value.
/// </summary>
public class HoverCraftUpdate : IHawkMessage
{
    public float vehicleSpeedInput;

    public void Deserialize(HawkNetReader reader)
    {
        vehicleSpeedInput = reader.ReadCompressedSingleInput();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.WriteCompressedInput(vehicleSpeedInput);
    }
}

[RequireComponent(typeof(PlayerHoverCraftInput))]
[RequireComponent(typeof(PlayerHoverCraftSound))]
public class PlayerHoverCraftMovement : PlayerVehicleSeaMovement
{
    private const float UpdatePacketInterval = 0.1f;
    private byte RPC_CLIENT_UPDATE;

    [SerializeField]
    private float topSpeed = 20f;
    [SerializeField]
    private float accelerationSpeed = 15f;
    [SerializeField]
    private float horizontalSpeed = 15f;
    [SerializeField]
    private float rotationFrequency = 2f;
    [SerializeField]
    private float rotationDamping = 2f;
    [SerializeField]
    private PhysicMaterial offPhysicsMaterial;
    [SerializeField]
    private PhysicMaterial onPhysicsMaterial;
    [SerializeField]
    private WaterObject[] waterObjects;

    /// <summary>
    /// On the server this is the outgoing message; on clients it holds the last received speed
    /// ratio.
    /// </summary>
    private HoverCraftUpdate currentUpdate = new HoverCraftUpdate();

    private PlayerHoverCraftInput input;
    private PlayerHoverCraftSound sound;

    private float updateTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE = networkObject.RegisterRPC(ClientUpdate);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        input = GetComponent<PlayerHoverCraftInput>();

        sound = GetComponent<PlayerHoverCraftSound>();
    }

    protected override void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {
        base.OnVehicleEnabledChanged(bVehicleEnabled);

        PhysicMaterial physicsMaterial;

        if (bVehicleEnabled)
        {
            physicsMaterial = onPhysicsMaterial;
        }
        else
        {
            physicsMaterial = offPhysicsMaterial;
        }

        // Searched on every change, so colliders added under the craft later are covered too; an
        // unassigned material leaves them with none.
        var colliders = GetComponentsInChildren<Collider>();
        foreach (var collider in colliders)
        {
            collider.sharedMaterial = physicsMaterial;
        }
    }

    public override bool OnCheckIsOptimizedUpdated(bool bIsOptimized)
    {
        if (!base.OnCheckIsOptimizedUpdated(bIsOptimized))
        {
            return false;
        }

        return true;
    }

    public override void OnIsOptimizedUpdated(bool bIsOptimized)
    {
        base.OnIsOptimizedUpdated(bIsOptimized);

        if (waterObjects != null)
        {
            for (int i = 0; i < waterObjects.Length; i++)
            {
                // Optimized craft stop their water objects; they are enabled again when
                // optimization ends.
                waterObjects[i].enabled = !bIsOptimized;
            }
        }
    }

    protected override void Update_Special()
    {
        base.Update_Special();

        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            // Vehicle Updates

            // Send update packet
            if (Time.time - updateTime >= UpdatePacketInterval)
            {
                // Example: 10 units per second horizontally with topSpeed 20 sends 0.5, which
                // clients turn back into 0.5 × 20 = 10.
                currentUpdate.vehicleSpeedInput = GetCurrentSpeed() / topSpeed;

                updateTime = Time.time;

                // Sent to Others only, because the server sets its own sound just below from the
                // real velocity.
                networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE, RPCRecievers.Others, currentUpdate.SerializeNonAlloc());

                // Set engine sound input
                sound.SetEngineSpeed(GetCurrentSpeed());
            }
        }
    }

    protected override void FixedUpdate_Special()
    {
        base.FixedUpdate_Special();

        if (networkObject == null)
        {
            return;
        }

        if (networkObject.IsServer())
        {
            SimulateMovement(input.GetLatestInput());
        }
    }

    private void SimulateMovement(VehicleHoverCraftInput input)
    {
        // ForceMode.Acceleration ignores mass, so these values are direct accelerations in units
        // per second squared.
        rigidbody.AddForce(transform.forward * input.acceleration * accelerationSpeed, ForceMode.Acceleration);
        rigidbody.AddForce(transform.right * input.horizontal * horizontalSpeed, ForceMode.Acceleration);

        var vel = rigidbody.velocity;
        var y = vel.y;
        // The clamp sees the full vector including y, so a large vertical speed shrinks the
        // horizontal part: (0, 15, 20) with topSpeed 20 scales to (0, 12, 16) and becomes (0, 15,
        // 16) once y is restored.
        vel = Vector3.ClampMagnitude(vel, topSpeed);
        vel.y = y;
        rigidbody.velocity = vel;

        var euler = transform.eulerAngles;
        // Keeps the current pitch and roll and only aims yaw at the camera angle; the torque eases
        // toward it using the frequency and damping settings.
        euler.y = input.yCameraAngle;
        var torque = HawkMathUtils.ComputeTorque(rigidbody, Quaternion.Euler(euler), rotationFrequency, rotationDamping);
        rigidbody.AddTorque(torque);
    }

    public float GetCurrentSpeed()
    {
        if (networkObject == null)
        {
            return 0;
        }

        if (networkObject.IsServer())
        {
            // The server measures the real horizontal speed; clients have only the received ratio.
            Vector3 velocity = rigidbody.velocity;
            velocity.y = 0;
            return velocity.magnitude;
        }
        else
        {
            return currentUpdate.vehicleSpeedInput * topSpeed;
        }
    }

    private void ClientUpdate(HawkNetReader reader, HawkRPCInfo info)
    {
        currentUpdate.Deserialize(reader.ReadBytesAndSize());

        // Set engine sound input
        sound.SetEngineSpeed(GetCurrentSpeed());
    }
}
