/*
 * Makes a networked breakable that shatters when any collider with a rigidbody enters its trigger,
 * or when an explosion hits it. Only the server decides to break: it tells the other peers to
 * break, breaks itself, and then destroys the network object a second later. Breaking plays a
 * particle, hides the object and asks its fence batcher to recombine; destroying the object asks
 * it to recombine again.
 */
using HawkNetworking;
using UnityEngine;

public class TriggerBreakable : HawkNetworkBehaviour, IExplode, IFenceBatchable
{
    [SerializeField]
    private BaseParticle breakParticlePrefab;
    [SerializeField]
    private Transform particleTransform;
    [SerializeField]
    private bool bIsFenceBatchable = true;
    [SerializeField]
    private FenceBatcher fenceBatcher;
    private byte RPC_CLIENT_BREAK;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_BREAK = networkObject.RegisterRPC(ClientBreak);
    }

    private void OnTriggerEnter(Collider other)
    {
        // The activeInHierarchy check stops repeat breaks, because Break_Internal deactivates the
        // object.
        if(other.attachedRigidbody && gameObject.activeInHierarchy)
        {
            Break();
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if(fenceBatcher)
        {
            fenceBatcher.Recombine();
        }
    }

    public void Explode(ExplodeData data)
    {
        Break();
    }

    private void Break()
    {
        if(networkObject is null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
        {
            return;
        }

        // Sent to Others rather than All, because the server runs Break_Internal itself on the
        // next line.
        networkObject.SendRPC(RPC_CLIENT_BREAK, RPCRecievers.Others);
        Break_Internal();
        networkObject.Destroy(1.0f);
    }

    private void Break_Internal()
    {
        if(particleTransform && breakParticlePrefab)
        {
            // The particle takes the position, rotation and world scale of particleTransform.
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(breakParticlePrefab, particleTransform.position, particleTransform.rotation, particleTransform.lossyScale, SoundRoom.None);
        }

        gameObject.SetActive(false);

        if(fenceBatcher)
        {
            fenceBatcher.Recombine();
        }
    }

    private void ClientBreak(HawkNetReader reader, HawkRPCInfo info)
    {
        if(networkObject.IsServer())
        {
            return;
        }

        Break_Internal();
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
        return gameObject;
    }

    public bool IsFenceBatchable()
    {
        return bIsFenceBatchable;
    }
}
