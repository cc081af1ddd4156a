/*
 * A breakable hydrant that, when hit hard enough or caught in an explosion, loses its top half and
 * sprays a water fountain for a fixed time. Only the server decides to break it. It sends a
 * destroyed RPC and runs a coroutine that turns the fountain on, waits, turns it off and clears
 * the start message. Clients accept both RPCs only from the host. They hide the top half,
 * recombine the fence batch, and create or retire the particle instance.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class FireHydrant : HawkNetworkBehaviour, IExplode, IFenceBatchable, IVehicleDamageOverride, IDestructable
{
    /// <summary>
    /// Threshold on relative speed times the other body's mass. For example, a 1000 kg body at 0.1
    /// m/s gives 100 and breaks the hydrant, while 50 kg at 1.5 m/s gives 75 and does not.
    /// </summary>
    private const float BrakeForce = 100f;
    /// <summary>
    /// Seconds the fountain runs before the server stops it.
    /// </summary>
    private const float WaterFountainLife = 15f;

    private byte RPC_CLIENT_DESTROYED;
    private byte RPC_CLIENT_START_STOP_PARTICLE;

    [SerializeField]
    private BaseParticle waterFountainParticlePrefab;

    [SerializeField]
    private GameObject topHalfHydrant;

    [SerializeField]
    private Transform particleTransform;

    [SerializeField]
    private FenceBatcher fenceBatcher;

    /// <summary>
    /// Set only in ClientDestroyed, so the server's guard against breaking twice depends on that
    /// RPC having run on the server.
    /// </summary>
    private bool bDestroyed;

    private BaseParticle particleInstance;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DESTROYED = networkObject.RegisterRPC(ClientDestroyed);
        RPC_CLIENT_START_STOP_PARTICLE = networkObject.RegisterRPC(ClientStartStopParticle);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    private void BrakeFireHydrant()
    {
        if (!networkObject.IsServer() || bDestroyed)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_DESTROYED, true, RPCRecievers.TargetClientAndAllPlayerCharacters);
        
        StartCoroutine(WaterFountainLifeEnumerator());
    }

    private IEnumerator WaterFountainLifeEnumerator()
    {
        networkObject.SendRPC(RPC_CLIENT_START_STOP_PARTICLE, true, RPCRecievers.TargetClientAndAllPlayerCharacters, true);
        yield return new WaitForSeconds(WaterFountainLife);

        // Clearing RPC_CLIENT_START_STOP_PARTICLE from the buffer afterwards means the start
        // message is no longer held once the fountain has been stopped.
        networkObject.SendRPC(RPC_CLIENT_START_STOP_PARTICLE, RPCRecievers.TargetClientAndAllPlayerCharacters, false);
        networkObject.ClearBuffered(RPC_CLIENT_START_STOP_PARTICLE);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (bDestroyed)
        {
            return;
        }

        // A collider without a rigidbody never breaks the hydrant, however fast the impact.
        if (collision.rigidbody)
        {
            if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= BrakeForce)
            {
                // When a vehicle breaks the hydrant, ApplyPreviousVelocity is called on it before
                // the break is sent.
                PlayerVehicleMovement playerVehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
                if (playerVehicleMovement)
                {
                    playerVehicleMovement.ApplyPreviousVelocity();
                }

                BrakeFireHydrant();
            }
        }
    }

    public void Explode(ExplodeData data)
    {
        BrakeFireHydrant();
    }

    private void ClientStartStopParticle(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        if (reader.ReadBoolean())
        {
            if (!particleInstance)
            {
                // The fountain is created only when none exists, so a repeated start still leaves
                // a single fountain.
                particleInstance = Instantiate(waterFountainParticlePrefab, particleTransform, true);
                {
                    particleInstance.transform.localPosition = Vector3.zero;
                    particleInstance.transform.localRotation = Quaternion.identity;
                }
                particleInstance.Play();
            }
        }
        else
        {
            if (particleInstance)
            {
                particleInstance.Stop();
                // Stopping first and destroying after the longest particle duration lets the
                // emitted water finish. The reference is cleared at once, so a later start creates
                // a fresh instance.
                Destroy(particleInstance.gameObject, particleInstance.GetLongestDuration());
                particleInstance = null;
            }
        }
    }

    private void ClientDestroyed(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        if (topHalfHydrant)
        {
            topHalfHydrant.SetActive(false);
        }

        // Recombine runs after the top half is deactivated, so the batcher sees it already hidden.
        if (fenceBatcher)
        {
            fenceBatcher.Recombine();
        }

        bDestroyed = true;
    }

    public FenceBatcher GetFenceBatcher()
    {
        return fenceBatcher;
    }

    public void SetFenceBatcher(FenceBatcher fenceBatcher)
    {
        this.fenceBatcher = fenceBatcher;
    }

    public bool IsFenceBatchable()
    {
        return true;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public short GetVehicleDamageOverride()
    {
        return 0;
    }
}
