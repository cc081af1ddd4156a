/*
 * A networked fire whose health the server lowers when water particles or water explosions hit it,
 * and which shrinks and goes out as health falls. Health travels as a fraction of the starting
 * health through a single RPC. The server batches changes: SetHealth marks a shared update dirty,
 * and one coroutine sends it unreliably at most every 0.1 s, then reliably once changes stop. On
 * every peer, SetHealth_Internal sets a target, and HealthSmooth eases a displayed health toward
 * it, scaling the particles. When the target reaches about zero, HealthSmooth stops the fire,
 * disables its colliders and raises onTakenOut. StartFire restores colliders and full health.
 */
using UnityEngine;
using System.Collections;
using HawkNetworking;

public class BurningFlame : HawkNetworkBehaviour, IExplode
{
    /// <summary>
    /// RPC id set in RegisterRPCs and used both by the batched server sync and by the send to a
    /// joining player.
    /// </summary>
    private byte RPC_CLIENT_SET_HEALTH;

    /// <summary>
    /// Lerp rate per second for the displayed health; at 60 fps each frame closes about 10/60,
    /// roughly 17%, of the remaining gap.
    /// </summary>
    private const float Smooth = 10f;
    /// <summary>
    /// Minimum seconds between unreliable health sends; HealthSmooth also uses this 0.1 as its
    /// arrival and extinguished threshold.
    /// </summary>
    private const float ServerSyncUpdateInterval = 0.1f;

    public System.Action<BurningFlame> onTakenOut;

    [SerializeField]
    private BaseParticle fireParticle;
    [SerializeField]
    private BaseParticle fizzleParticle;
    [SerializeField]
    private Transform particlesParent;
    [SerializeField]
    private float health = 100f;
    [SerializeField]
    private bool bPlayOnAwake = true;


    /// <summary>
    /// Full health, taken in Awake from the serialized value; all fractions are relative to it, so
    /// health 50 of 100 travels as 0.5.
    /// </summary>
    private float initalHealth;

    /// <summary>
    /// Displayed health that trails health and drives the particle scale.
    /// </summary>
    private float currentVisualHealth;
    private Vector3 initalScale;

    /// <summary>
    /// Non-null while HealthSmooth runs, so a new target reuses the running pass instead of
    /// starting a second one.
    /// </summary>
    private Coroutine healthSmoothCoroutine = null;
    
    /// <summary>
    /// Reused struct holding the health fraction; both serialization and ClientSetHealth
    /// deserialization go through it.
    /// </summary>
    private BurningFlameUpdate flameUpdate;
    /// <summary>
    /// Set by each server SetHealth and cleared by ServerSyncHealth when it sends.
    /// </summary>
    private bool bFlameUpdateDirty;
    private Coroutine serverSyncUpdateCoroutine = null;

    /// <summary>
    /// Filled in NetworkStart; SetCollidersEnabled depends on it, so collider toggling needs
    /// NetworkStart to have run.
    /// </summary>
    private Collider[] colliders;

    override protected void Awake()
    {
        base.Awake();
        
        // Displayed health starts equal to health, so nothing animates until the first change.
        initalHealth = currentVisualHealth = health;
        if (particlesParent)
        {
            initalScale = particlesParent.localScale;
        }
        // A fire that does not play on awake has its colliders turned off in NetworkStart until
        // StartFire.
        if (bPlayOnAwake && fireParticle)
        {
            fireParticle.Play();
        }
    }

    void OnEnable()
    {
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;
        }
    }

    void OnDisable()
    {
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;
        }
    }
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_HEALTH = networkObject.RegisterRPC(ClientSetHealth);
    }
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        
        colliders = GetComponentsInChildren<Collider>();
        if (!fireParticle.IsPlaying())
        {
            SetCollidersEnabled(false);
        }
    }

    /// <summary>
    /// Only the server applies damage; clients learn the result through the health RPC.
    /// </summary>
    void OnParticleCollision(GameObject other)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }
        var waterDamage = other.GetComponentElseParent<IWaterDamage>();
        if (waterDamage != null && fireParticle && fireParticle.IsPlaying())
        {
            // Negative results are clamped to zero by SetHealth, so a hit larger than the remaining
            // health puts the fire out.
            SetHealth(health - waterDamage.GetBurningDamage());
        }
    }

    void SetCollidersEnabled(bool bEnabled)
    {
        for (int i = 0; i < colliders.Length; i++)
        {
            colliders[i].enabled = bEnabled;
        }
    }

    void OnServerPlayerConnected(HawkConnection connection)
    {
        if (networkObject != null)
        {
            // Sends the current health fraction to a player who joins late, as the serialized
            // update that ClientSetHealth reads.
            flameUpdate.healthInput = health / initalHealth;
            // Sent only to the joining connection, not broadcast.
            networkObject.SendRPC(RPC_CLIENT_SET_HEALTH, connection, flameUpdate.SerializeNonAlloc());
        }
    }

    public void StartFire()
    {
        // Colliders return before health is restored. SetHealth acts only on the server, so on a
        // client this call only re-enables colliders locally.
        SetCollidersEnabled(true);
        SetHealth(initalHealth);
    }

    public void StopFire()
    {
        SetHealth(0f);
    }

    /// <summary>
    /// Server entry point for health changes. Example: with initial 100, setting 40 queues fraction
    /// 0.4 for clients and sets local health to 40.
    /// </summary>
    void SetHealth(float health)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Negative health is clamped to zero.
        if (health < 0)
        {
            health = 0f;
        }

        flameUpdate.healthInput = health / initalHealth;
        bFlameUpdateDirty = true;

        // Only one sender runs at a time; changes made while it runs just set the dirty flag.
        if (serverSyncUpdateCoroutine == null)
        {
            serverSyncUpdateCoroutine = StartCoroutine(ServerSyncHealth());
        }
        // The server animates itself here, because ClientSetHealth returns early on the server.
        SetHealth_Internal(health);
    }

    void SetHealth_Internal(float health)
    {
        this.health = health;
        if (healthSmoothCoroutine == null)
        {
            healthSmoothCoroutine = StartCoroutine(HealthSmooth());
        }
    }

    /// <summary>
    /// The first check passes once Time.time is at least 0.1. Example: a change at t=5.0 is sent
    /// unreliably on the next frame; with no change by t=5.1, one reliable send follows and the
    /// loop ends.
    /// </summary>
    IEnumerator ServerSyncHealth()
    {
        var time = 0f;
        while (true)
        {
            yield return null;
            if (Time.time - time >= ServerSyncUpdateInterval)
            {
                // Stops once a full interval passes with no new change, after one reliable send of
                // the final state, so an idle fire sends nothing more.
                if (!bFlameUpdateDirty)
                {
                    networkObject.SendRPC(RPC_CLIENT_SET_HEALTH, RPCRecievers.AllClients, flameUpdate.SerializeNonAlloc());
                    break;
                }
                time = Time.time;
                bFlameUpdateDirty = false;
                // Unreliable sends can be lost; the reliable send when the fire goes idle delivers
                // the newest fraction, which covers a drop.
                networkObject.SendRPCUnreliable(RPC_CLIENT_SET_HEALTH, RPCRecievers.AllClients, flameUpdate.SerializeNonAlloc());
            }
        }
        // Cleared so the next SetHealth starts a new sync.
        serverSyncUpdateCoroutine = null;
    }

    IEnumerator HealthSmooth()
    {
        if (fireParticle)
        {
            fireParticle.Play();
        }

        // Lerp only approaches its target, so the loop ends once within 0.1 instead of at exact
        // equality.
        while (Mathf.Abs(currentVisualHealth - health) > ServerSyncUpdateInterval)
        {
            yield return null;

            if (fizzleParticle)
            {
                // Fizzle plays while the displayed health is falling or equal, and stops while it
                // grows back.
                if (currentVisualHealth >= health)
                {
                    if (!fizzleParticle.IsPlaying())
                    {
                        fizzleParticle.Play();
                    }
                }
                else
                {
                    if (fizzleParticle.IsPlaying())
                    {
                        fizzleParticle.Stop();
                    }
                }
            }

            currentVisualHealth = Mathf.Lerp(currentVisualHealth, health, Time.deltaTime * Smooth);
            if (particlesParent)
            {
                // Example: initial 100 and displayed 25 scale the particles to a quarter of their
                // initial size.
                var scale = initalScale * (currentVisualHealth / initalHealth);
                particlesParent.transform.localScale = scale;
            }
        }

        if (fizzleParticle)
        {
            fizzleParticle.Stop();
        }
        // Cleared before the extinguish branch, so a later target starts a fresh pass.
        healthSmoothCoroutine = null;

        // A target of 0.1 or less counts as out and is snapped to 0; this runs on every peer, so
        // onTakenOut fires on clients too.
        if (health <= ServerSyncUpdateInterval)
        {
            health = 0;
            if (fireParticle)
            {
                fireParticle.Stop();
            }
            SetCollidersEnabled(false);
            onTakenOut?.Invoke(this);

            if (networkObject != null && networkObject.IsServer())
            {
                while (fireParticle && fireParticle.IsAlive() && fizzleParticle && fizzleParticle.IsAlive())
                {
                    yield return null;
                }
            }
        }
    }

    void ClientSetHealth(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied this value in SetHealth.
        if (networkObject.IsServer())
        {
            return;
        }

        reader.ReadBytesAndSize().Deserialize(ref flameUpdate);
        // Fraction turned back into health: 0.4 × 100 = 40.
        SetHealth_Internal(flameUpdate.healthInput * initalHealth);
    }

    public void Explode(ExplodeData data)
    {
        if (data.gameObject)
        {
            // Unlike OnParticleCollision, only the exploding object itself is searched, not its
            // parents. The server-only check happens inside SetHealth.
            var waterDamage = data.gameObject.GetComponent<IWaterDamage>();
            if (waterDamage != null && fireParticle && fireParticle.IsPlaying())
            {
                SetHealth(health - waterDamage.GetBurningDamage());
            }
        }
    }
}
