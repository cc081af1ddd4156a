/*
 * Implements a breakable fence. On the server, a hard enough collision, an explosion, or a number
 * of spaced-out hand tool hits calls BrakeFence. That method may spawn a random prefab at the
 * particle point, then tells the peers to hide the fence and play its break particle. The network
 * object is then destroyed, or the fence is kept and only hidden on the clients when bDontDestroy
 * is set. Hand tool hits also broadcast a hit particle at the contact point. Disabling the fence
 * asks its batcher to recombine.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class Fence : HawkNetworkBehaviour, IExplode, IFenceBatchable, IVehicleDamageOverride, IDestructable
{
    /// <summary>
    /// Threshold for relative speed times the other body's mass. Example: 40 kg at 2 m/s gives 80,
    /// which breaks the fence; 40 kg at 1.9 m/s gives 76, which does not.
    /// </summary>
    private const float BreakForce = 80f;

    [SerializeField]
    private bool bAllowVehicles = true;

    [SerializeField]
    private bool bIsFenceBatchable = true;

    [SerializeField]
    private Transform fenceParticleSpawnTransform;

    [SerializeField]
    private BaseParticle fenceParticlePrefab;

    [SerializeField]
    private BaseParticle handToolHitParticlePrefab;

    [SerializeField]
    private HandTool.HandToolType allowedHandToolType = HandTool.HandToolType.All;

    [SerializeField]
    private GameObject[] randomObjectPrefabs;

    [Range(0f, 1f)]
    [SerializeField]
    private float spawnObjectPercentage;

    [SerializeField]
    private FenceBatcher fenceBatcher;

    /// <summary>
    /// Hand tool hits the fence takes before it breaks.
    /// </summary>
    private byte handToolHitsLeft = 3;

    /// <summary>
    /// Time of the last counted hand tool hit; hits less than 0.5 seconds apart are ignored.
    /// </summary>
    private float handToolHitTime;

    private bool bDontDestroy;

    private byte RPC_CLIENT_ON_HANDTOOL_HIT;
    private byte RPC_CLIENT_FENCE_DESTROY;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_HANDTOOL_HIT = networkObject.RegisterRPC(ClientOnHandToolHit);
        RPC_CLIENT_FENCE_DESTROY = networkObject.RegisterRPC(ClientFenceDestroy);
    }

    private void OnDisable()
    {
        if (fenceBatcher != null)
        {
            // Disabling the fence, for example when a break RPC hides it, makes the batcher
            // recombine.
            fenceBatcher.Recombine();
        }
    }

    public void BrakeFence()
    {
        if (networkObject == null || !networkObject.IsServer() || !base.gameObject.activeInHierarchy)
        {
            return;
        }
        // The spawn roll passes when Random.value is at most spawnObjectPercentage, so 0.25 spawns
        // on about a quarter of breaks. It also needs a spawn transform and at least one prefab.
        if (spawnObjectPercentage > 0f && fenceParticleSpawnTransform && Random.value <= spawnObjectPercentage && randomObjectPrefabs != null && randomObjectPrefabs.Length != 0)
        {
            GameObject prefab = randomObjectPrefabs[Random.Range(0, randomObjectPrefabs.Length)];
            if (prefab)
            {
                NetworkPrefab.SpawnNetworkPrefab(prefab, null, fenceParticleSpawnTransform.position, fenceParticleSpawnTransform.rotation);
            }
        }
        if (bDontDestroy)
        {
            // With bDontDestroy set, the buffered RPC skips the server, so the server's fence
            // stays active and alive. Only the clients, including later joiners, hide it.
            networkObject.SendRPC(RPC_CLIENT_FENCE_DESTROY, bBuffered: true, RPCRecievers.EveryoneExceptServer);
            return;
        }
        // The RPC goes to all peers, the server included, so every copy hides at once; the network
        // object is removed half a second later.
        networkObject.SendRPC(RPC_CLIENT_FENCE_DESTROY, RPCRecievers.All);
        networkObject.Destroy(0.5f);
    }

    public void OnFenceCollisionEnter(Collision collision)
    {
        OnCollisionEnter(collision);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer() || !base.gameObject.activeInHierarchy)
        {
            return;
        }
        if (!collision.rigidbody)
        {
            return;
        }
        if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= BreakForce)
        {
            PlayerVehicleMovement vehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
            // When vehicles are not allowed to break the fence, a vehicle's impact is ignored
            // entirely, including the hand tool check below.
            if (vehicleMovement && !bAllowVehicles)
            {
                return;
            }
            if (vehicleMovement)
            {
                vehicleMovement.ApplyPreviousVelocity();
            }
            BrakeFence();
        }
        // The hand tool path runs only when a hit particle is assigned; without one, tools never
        // wear the fence down.
        if (!handToolHitParticlePrefab)
        {
            return;
        }
        HandTool handTool = collision.collider.gameObject.GetComponentElseParent<HandTool>();
        if (handTool && handTool.IsToolType(allowedHandToolType) && Time.time - handToolHitTime >= 0.5f)
        {
            handToolHitTime = Time.time;
            handToolHitsLeft--;
            // The particle is placed at the first contact point, if there is one. The hit still
            // counts when there is no contact point.
            if (collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                HandToolHit(contact.point);
            }
            if (handToolHitsLeft == 0)
            {
                BrakeFence();
            }
        }
    }

    private void HandToolHit(Vector3 point)
    {
        networkObject.SendRPC(RPC_CLIENT_ON_HANDTOOL_HIT, RPCRecievers.All, point);
    }

    public void Explode(ExplodeData data)
    {
        BrakeFence();
    }

    public void SetDontDestroy(bool bDontDestroy)
    {
        this.bDontDestroy = bDontDestroy;
    }

    public FenceBatcher GetFenceBatcher()
    {
        return fenceBatcher;
    }

    public void SetFenceBatcher(FenceBatcher fenceBatcher)
    {
        this.fenceBatcher = fenceBatcher;
    }

    public GameObject GetGameObject()
    {
        return base.gameObject;
    }

    public bool IsFenceBatchable()
    {
        return bIsFenceBatchable;
    }

    public short GetVehicleDamageOverride()
    {
        // Vehicles take no damage from this fence.
        return 0;
    }

    private void ClientOnHandToolHit(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector3 position = reader.ReadVector3();
        UnitySingleton<ParticleManager>.Instance.PopPlayPush(handToolHitParticlePrefab, position, Quaternion.identity, 1f);
    }

    private void ClientFenceDestroy(HawkNetReader reader, HawkRPCInfo info)
    {
        if (fenceParticlePrefab && fenceParticleSpawnTransform)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(fenceParticlePrefab, fenceParticleSpawnTransform.position, fenceParticleSpawnTransform.rotation, 1f);
        }
        base.gameObject.SetActive(value: false);
    }
}
