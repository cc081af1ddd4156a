/*
 * Networked breakable piñata worn down by hard hits from DynamicObjects. Each qualifying collision
 * sends an unreliable hit RPC and subtracts the clamped impact speed from health. When health
 * reaches zero the broken RPC follows. Every receiver plays a hit particle and raises onHit. On a
 * broken RPC from the host it hides the configured object, plays the broken particle, raises
 * onBroken and sets the broken flag. Every particle it spawns is tracked and destroyed with the
 * piñata.
 */
using HawkNetworking;
using System;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class Pinata : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Placeholder ids until RegisterRPCs stores the registered values.
    /// </summary>
    private byte RPC_CLIENT_HIT = 0;
    private byte RPC_CLIENT_BROKEN = 0;

    public Action<Pinata> onBroken;
    public Action<Pinata> onHit;

    [SerializeField]
    private float health = 100.0f;
    [SerializeField]
    private GameObject hideOnBroken;
    [SerializeField]
    private BaseParticle hitParticlePrefab;
    [SerializeField]
    private Transform hitParticleTransform;
    [SerializeField]
    private BaseParticle brokenParticlePrefab;
    [SerializeField]
    private Transform brokenParticleTransform;

    /// <summary>
    /// Created on the first spawned particle; holds both hit and broken particles.
    /// </summary>
    private List<BaseParticle> particles;
    private bool bBroken;
    /// <summary>
    /// Starts at 0, so no hit counts until Time.time reaches 0.2 s.
    /// </summary>
    private float lastImpactTime;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_HIT = networkObject.RegisterRPC(ClientHit);
        RPC_CLIENT_BROKEN = networkObject.RegisterRPC(ClientBroken);
    }

    private void OnDestroy()
    {
        if (particles != null)
        {
            // Destroys each tracked particle that is still alive when the piñata goes.
            for (int i = 0; i < particles.Count; i++)
            {
                BaseParticle baseParticle = particles[i];
                if (baseParticle)
                {
                    Destroy(baseParticle.gameObject);
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Once health is zero or less, further collisions are ignored.
        if (health <= 0.0f)
        {
            // Dead
            return;
        }

        DynamicObject dynamicObject = collision.collider.GetComponentElseParent<DynamicObject>();
        if (dynamicObject)
        {
            float impactVelocity = collision.relativeVelocity.magnitude;
            // Hits slower than 10 count for nothing, and faster ones are capped at 20. With the
            // default health of 100, five hits at 25 m/s break it.
            if (impactVelocity >= 10.0f)
            {
                impactVelocity = Mathf.Clamp(impactVelocity, 0.0f, 20.0f);

                // At most one counted hit every 0.2 s, so a rapid burst of contacts removes health
                // only once.
                if (Time.time - lastImpactTime >= 0.2f)
                {
                    lastImpactTime = Time.time;

                    // Hit effects are cosmetic, so they use the unreliable channel.
                    networkObject.SendRPCUnreliable(RPC_CLIENT_HIT, RPCRecievers.All);

                    health -= impactVelocity;
                    if (health <= 0.0f)
                    {
                        // The final hit sends both the hit RPC and this broken RPC.
                        networkObject.SendRPC(RPC_CLIENT_BROKEN, true, RPCRecievers.ServerToClients);
                    }
                }
            }
        }
    }

    private void ClientBroken(HawkNetReader reader, HawkRPCInfo info)
    {
        // Must be the server
        if (!info.sender.IsHost)
        {
            return;
        }

        if (hideOnBroken)
        {
            hideOnBroken.SetActive(false);
        }

        if (brokenParticleTransform && brokenParticlePrefab)
        {
            // Uses a pooled particle from the ParticleManager.
            BaseParticle spawnedParticle = UnitySingleton<ParticleManager>.Instance.Pop(brokenParticlePrefab);
            spawnedParticle.transform.SetPositionAndRotation(brokenParticleTransform.position, brokenParticleTransform.rotation);
            spawnedParticle.Play();

            if (particles == null)
            {
                particles = new List<BaseParticle> { spawnedParticle };
            }
            else
            {
                particles.Add(spawnedParticle);
            }
        }

        if (onBroken != null)
        {
            onBroken(this);
        }
        // Set after onBroken fires, so listeners that call IsBroken inside that callback still
        // read false.
        bBroken = true;
    }

    private void ClientHit(HawkNetReader reader, HawkRPCInfo info)
    {
        // Runs on every receiver without a sender check, and onHit fires even when no particle was
        // spawned.
        if (hitParticleTransform)
        {
            BaseParticle spawnedParticle = UnitySingleton<ParticleManager>.Instance.Pop(hitParticlePrefab);
            if (spawnedParticle)
            {
                spawnedParticle.transform.SetPositionAndRotation(hitParticleTransform.position, hitParticleTransform.rotation);
                spawnedParticle.Play();

                if (particles == null)
                {
                    particles = new List<BaseParticle> { spawnedParticle };
                }
                else
                {
                    particles.Add(spawnedParticle);
                }
            }
        }

        if (onHit != null)
        {
            onHit(this);
        }
    }

    public bool IsBroken()
    {
        return bBroken;
    }
}
