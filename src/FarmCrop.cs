/*
 * Handles a crop that the server can harvest and grow. Harvest hides the crop and removes its
 * network object after a delay. It can also spawn a separate harvested prefab at a given point,
 * and it tells the other peers through an RPC. Every peer then runs OnHarvestCrop, which plays the
 * particle, hides the crop, and makes the spawned object grow in. It then raises onCropHarvested.
 * Grow broadcasts a scale animation that each peer applies through a Grow component.
 */
using HawkNetworking;
using UnityEngine;

public class FarmCrop : HawkNetworkBehaviour
{
    /// <summary>
    /// Raised on every peer when a crop is harvested; cropBehaviour is the spawned harvested
    /// object, or null when none was spawned.
    /// </summary>
    public delegate void OnCropHarvested(FarmCrop farmCrop, HawkNetworkBehaviour cropBehaviour);

    [SerializeField]
    private GameObject harvestVersionPrefab;

    [SerializeField]
    private BaseParticle harvestParticle;

    public OnCropHarvested onCropHarvested;

    private bool bAllowedToHarvest = true;

    /// <summary>
    /// Passed inverted as the last argument when spawning the harvested prefab.
    /// </summary>
    private bool bDontDestroyHarvestedCropsOnChunkUnload;

    private byte RPC_CLIENT_HARVEST;
    private byte RPC_CLIENT_GROW;


    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_HARVEST = networkObject.RegisterRPC(ClientHarvest);
        RPC_CLIENT_GROW = networkObject.RegisterRPC(ClientGrow);
    }

    public bool Harvest(Transform spawnPoint)
    {
        if (networkObject == null || !networkObject.IsServer())
        {
            return false;
        }
        if (!IsAllowedToHarvest())
        {
            return false;
        }
        // The network object is removed 3 seconds later, which gives the RPC and the local effects
        // time to run first.
        networkObject.Destroy(3f);
        if (spawnPoint)
        {
            if (harvestVersionPrefab)
            {
                NetworkPrefab.SpawnNetworkPrefab(
                    harvestVersionPrefab,
                    delegate (HawkNetworkBehaviour networkBehaviour)
                    {
                        // The harvested object's network ID is sent so that the other peers can
                        // find the same spawned object.
                        if (networkBehaviour)
                        {
                            networkObject.SendRPC(RPC_CLIENT_HARVEST, RPCRecievers.Others, true, networkBehaviour.networkObject.GetNetworkID());
                            OnHarvestCrop(networkBehaviour);
                        }
                    },
                    spawnPoint.position,
                    spawnPoint.rotation,
                    null,
                    !bDontDestroyHarvestedCropsOnChunkUnload
                );
            }
        }
        else
        {
            // With no spawn point, the peers are told that no harvested object exists and get
            // null.
            networkObject.SendRPC(RPC_CLIENT_HARVEST, RPCRecievers.Others, false);
            OnHarvestCrop(null);
        }
        return false;
    }

    public void Grow(float startScale, float endScale, float time = 1f)
    {
        Vector2Int chunkPosition = WorldManager.WorldToChunkSpace(base.transform.position);
        // The RPC is sent only from the server and only while this crop's chunk is loaded. The
        // arguments are written in the order start scale, end scale, time, which ClientGrow reads
        // back the same way.
        if (WorldManager.Instance && WorldManager.Instance.IsChunkLoaded(chunkPosition) && networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_GROW, RPCRecievers.All, startScale, endScale, time);
        }
    }

    private void OnHarvestCrop(HawkNetworkBehaviour cropBehaviour)
    {
        if (harvestParticle)
        {
            harvestParticle.PlayAndDestroy();
        }
        base.gameObject.SetActive(value: false);
        if (cropBehaviour)
        {
            Grow grow = cropBehaviour.gameObject.AddComponent<Grow>();
            if (grow)
            {
                // The harvested object grows from scale 0 to 1 over 0.5 seconds.
                grow.Set(0f, 1f, 0.5f);
            }
            Rigidbody rigidbody = cropBehaviour.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                // Continuous collision detection is set on the harvested object's rigidbody when
                // it has one.
                rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            }
        }
        onCropHarvested?.Invoke(this, cropBehaviour);
    }

    private void ClientHarvest(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            uint netID = reader.ReadUInt32();
            // The spawned object may not exist on this peer yet, so the effects wait until the
            // network ID resolves to a local object.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(netID, delegate (HawkNetworkBehaviour harvestedCrop)
            {
                OnHarvestCrop(harvestedCrop);
            }));
        }
        else
        {
            OnHarvestCrop(null);
        }
    }

    private void ClientGrow(HawkNetReader reader, HawkRPCInfo info)
    {
        // GetOrAddComponent reuses an existing Grow, so repeated grow RPCs do not stack
        // components.
        Grow grow = base.gameObject.GetOrAddComponent<Grow>();
        if (grow)
        {
            grow.Set(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }

    public void SetAllowedToHarvest(bool bAllowedToHarvest)
    {
        this.bAllowedToHarvest = bAllowedToHarvest;
    }

    public bool IsAllowedToHarvest()
    {
        // A crop that is already harvested is inactive, so this check also stops a second harvest.
        if (!base.gameObject.activeInHierarchy)
        {
            return false;
        }
        if (!bAllowedToHarvest)
        {
            return false;
        }
        return true;
    }

    public void SetDontDestroyHarvestedCropsOnChunkUnload(bool bDontDestroyHarvestedCropsOnChunkUnload)
    {
        this.bDontDestroyHarvestedCropsOnChunkUnload = bDontDestroyHarvestedCropsOnChunkUnload;
    }
}
