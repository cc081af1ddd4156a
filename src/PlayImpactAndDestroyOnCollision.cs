/*
 * Networked projectile that bursts on impact. A collision on the server at least 0.5 s after
 * network start broadcasts a splat RPC and calls Destroy(1.0f) on the network object. Each
 * receiver plays the particle at the override transform, or at its own transform if none is set,
 * and deactivates the object. Collisions on clients do nothing because Splat only acts on the
 * server.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayImpactAndDestroyOnCollision : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_SPLAT = 0;

    [SerializeField]
    private BaseParticle baseParticlePrefab;
    [SerializeField]
    private Transform overrideParticleTransform;

    private float time;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SPLAT = networkObject.RegisterRPC(ClientSplat);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Start of the 0.5 s window during which collisions are ignored, for example contacts
        // right after spawning.
        time = Time.time;
    }

    private void Splat()
    {
        if (networkObject != null)
        {
            if (networkObject.IsServer())
            {
                // Every peer, including the server, runs ClientSplat to show the effect.
                networkObject.SendRPC(RPC_CLIENT_SPLAT, RPCRecievers.All);
                networkObject.Destroy(1.0f);
            }
        }
    }

    private void ClientSplat(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!overrideParticleTransform)
        {
            // The fallback is stored in the field, so later calls reuse this transform.
            overrideParticleTransform = transform;
        }

        if (baseParticlePrefab)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(baseParticlePrefab, overrideParticleTransform.position, overrideParticleTransform.rotation, 1.0f);
        }

        // Hides the object locally; the network object itself is removed by the server's Destroy
        // call.
        gameObject.SetActive(false);
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Collisions within 0.5 s of network start are ignored.
        if (Time.time - time >= 0.5f)
        {
            Splat();
        }
    }
}
