/*
 * A cow that gets replaced by a physics-driven copy when hit hard. Heavy collisions, water
 * particle hits and explosions compute a launch velocity and call SpawnDynamicCow, which acts only
 * on the server. That method hides this cow, spawns the dynamic prefab with that velocity and a
 * random spin, and plays an impact sound. It then tells other peers the new network ID so they
 * hide their cow too, and schedules both network objects for destruction. Vehicles take zero
 * damage from this cow through the override.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class Cow : Animal, IExplode, IVehicleDamageOverride
{
    /// <summary>
    /// Compared with relative speed times the other body's mass. A 1000 kg vehicle reaches it at
    /// 0.1 units/s relative speed; a 2 kg object needs 50.
    /// </summary>
    private const float CowImpact = 100.0f;

    [SerializeField, EventRef]
    private string impactCowSound = "event:/Objects/Farm/Objects_Cow_CrazyMoo";
    [SerializeField]
    private GameObject dynamicCowPrefab;

    private byte RPC_CLIENT_DYNAMIC_COW_SPAWNED;
    private bool bDynamicSpawned;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_DYNAMIC_COW_SPAWNED = networkObject.RegisterRPC(this.ClientDynamicCowSpawned);
    }

    private void SpawnDynamicCow(Vector3 velocity)
    {
        // Only an active server-side cow that has a dynamic prefab may spawn one.
        if (!this.gameObject.activeInHierarchy || !this.dynamicCowPrefab || this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        // Blocks a second spawn from later hits that arrive before this object is destroyed.
        if (this.bDynamicSpawned)
        {
            return;
        }

        this.bDynamicSpawned = true;
        // Deactivating hides the cow and stops its own Update and collider at once; the network
        // object itself is destroyed later.
        this.gameObject.SetActive(false);

        NetworkPrefab.SpawnNetworkPrefab(this.dynamicCowPrefab, (networkBehaviour) =>
        {
            if (networkBehaviour)
            {
                Rigidbody rigidbody = networkBehaviour.GetComponent<Rigidbody>();

                if (rigidbody)
                {
                    // Fling dead cow in a random direction.
                    rigidbody.velocity = velocity;
                    // Each axis is random in -1 to 1, times 50, but maxAngularVelocity below
                    // clamps the spin to 10 radians per second.
                    rigidbody.angularVelocity = new Vector3(Random.value * 2.0f - 1.0f, Random.value * 2.0f - 1.0f, Random.value * 2.0f - 1.0f) * 50.0f;
                    rigidbody.maxAngularVelocity = 10.0f;
                    rigidbody.useGravity = false;
                }

                FMODUnity.RuntimeManager.PlayOneShotAttached(this.impactCowSound, networkBehaviour.gameObject);

                // Tell everyone there's a dynamic cow!
                this.networkObject.SendRPC(this.RPC_CLIENT_DYNAMIC_COW_SPAWNED, RPCRecievers.NotClientOwner, networkBehaviour.networkObject.GetNetworkID());

                // The dynamic copy is removed 5 seconds after it spawns.
                networkBehaviour.networkObject.Destroy(5.0f);
            }
        }, this.transform.position, this.transform.rotation);

        // Wait for spawned cow, before destroying the network object.
        this.networkObject.Destroy(3.0f);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        if (collision.rigidbody)
        {
            // Requires enough momentum from the other body, not just closing speed.
            if ((collision.relativeVelocity.magnitude * collision.rigidbody.mass) >= CowImpact)
            {
                // The other body must itself be moving at 1 unit/s or more. A resting heavy object
                // that the cow walks into does not count.
                if (collision.rigidbody.velocity.magnitude >= 1.0f)
                {
                    PlayerVehicleMovement playerVehicle = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();

                    // Restores last frame's velocity because we're dying now.
                    if (playerVehicle)
                    {
                        // Runs before the cow is removed, so the vehicle is not slowed by this
                        // impact.
                        playerVehicle.ApplyPreviousVelocity();
                    }

                    // A relative velocity of (10, 0, 0) launches the copy at (30, 5 to 20, 0).
                    this.SpawnDynamicCow(collision.relativeVelocity * 3.0f + Vector3.up * Random.Range(5.0f, 20.0f));
                }
            }
        }
    }

    private void OnParticleCollision(GameObject other)
    {
        // Runs on every peer, but SpawnDynamicCow returns early everywhere except the server.
        WaterParticle waterParticle = other.GetComponentElseParent<WaterParticle>();

        if (waterParticle)
        {
            ParticleSystem particleSystem = waterParticle.GetComponent<ParticleSystem>();

            if (particleSystem)
            {
                // Force hit in the direction of the collision.
                Vector3 direction = (this.transform.position - other.transform.position).normalized;

                // colliderForce is scaled by 0.04, so a force of 100 gives 4 units/s away from the
                // water source, plus an upward 5 to 20.
                this.SpawnDynamicCow(direction * particleSystem.collision.colliderForce * 0.04f + Vector3.up * Random.Range(5.0f, 20.0f));
            }
        }
    }

    private void ClientDynamicCowSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        uint networkID = reader.ReadUInt32();

        // This cow is hidden only once the spawned copy exists locally.
        this.StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(networkID, (networkBehaviour) =>
        {
            FMODUnity.RuntimeManager.PlayOneShotAttached(this.impactCowSound, networkBehaviour.gameObject);

            this.gameObject.SetActive(false);
        }));
    }

    public void Explode(ExplodeData data)
    {
        // Launch speed equals data.force, pointing away from the explosion centre, with no extra
        // upward push unlike the other paths.
        this.SpawnDynamicCow(data.force * (this.transform.position - data.position).normalized);
    }

    public short GetVehicleDamageOverride()
    {
        // Vehicles take no damage from hitting this animal.
        return 0;
    }
}
