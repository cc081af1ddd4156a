/*
 * Handles a breakable ore rock in the mine. The server breaks it after an explosion within 4 units
 * or after three spaced hand-tool hits, then tells the other peers through RPCs. Breaking hides
 * the rock and plays its destroy particle. It can also spawn one random extra prefab. The server
 * then spawns a weighted number of small, mid or large ore pieces and pushes them with the
 * explosion force when one exists. bMined makes the break run at most once on each peer.
 */
using System;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class MineBreakableOre : HawkNetworkBehaviour, IExplode
{
    /// <summary>
    /// RPC ids that RegisterRPCs assigns; SendRPC uses them to reach ClientOnMined and
    /// ClientOnHandToolHit on other peers.
    /// </summary>
    private byte RPC_CLIENT_ON_MINED;

    private byte RPC_CLIENT_ON_HANDTOOL_HIT;

    [SerializeField]
    private MineOre orePrefab_Small;

    [SerializeField]
    private MineOre orePrefab_Mid;

    [SerializeField]
    private MineOre orePrefab_Large;

    [SerializeField]
    private BaseParticle destroyParticle;

    [SerializeField]
    private BaseParticle handToolHitParticlePrefab;

    [SerializeField]
    private GameObject[] randomObjectPrefabs;

    /// <summary>
    /// Chance from 0 to 1 that SpawnRandomPrefab spawns one entry of randomObjectPrefabs when the
    /// rock breaks.
    /// </summary>
    [SerializeField]
    [Range(0f, 1f)]
    private float spawnObjectPercentage;

    private bool bMined;

    /// <summary>
    /// Time.time of the last hand-tool hit that counted, so hits less than 0.5 seconds apart are
    /// ignored.
    /// </summary>
    private float time;

    private byte handToolHitsRemaining = 3;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_ON_MINED = networkObject.RegisterRPC(ClientOnMined);
        RPC_CLIENT_ON_HANDTOOL_HIT = networkObject.RegisterRPC(ClientOnHandToolHit);
    }

    /// <summary>
    /// Only explosions centred within 4 units of this rock's pivot break it; the ExplodeData is
    /// passed on so the ore pieces can receive its force.
    /// </summary>
    public void Explode(ExplodeData data)
    {
        if ((data.position - base.transform.position).magnitude <= 4f)
        {
            Mine(data);
        }
    }

    /// <summary>
    /// A null data means a hand-tool break, so the spawned ore gets no force. On a client this only
    /// sets bMined; the visible break there comes from ClientOnMined.
    /// </summary>
    private void Mine(ExplodeData? data)
    {
        if (!(bMined || networkObject == null))
        {
            bMined = true;
            if (networkObject.IsServer())
            {
                OnMined(data);
                // Others is used because the server has already run OnMined itself; the object is
                // destroyed after 1 second, so the destroy particle and the RPC can go out first.
                networkObject.SendRPC(RPC_CLIENT_ON_MINED, RPCRecievers.Others);
                networkObject.Destroy(1f);
            }
        }
    }

    private void SpawnRandomPrefab()
    {
        // The random prefab appears where the destroy particle sits, or at the rock itself when no
        // particle is assigned.
        Transform spawnTransform = (destroyParticle ? destroyParticle.transform : base.transform);
        if (spawnObjectPercentage > 0f && spawnTransform && UnityEngine.Random.value <= spawnObjectPercentage && randomObjectPrefabs != null)
        {
            int prefabCount = randomObjectPrefabs.Length;
            if (prefabCount != 0)
            {
                // Random.Range with int bounds excludes the upper bound, so any index from 0 to
                // prefabCount - 1 can be picked.
                GameObject randomPrefab = randomObjectPrefabs[UnityEngine.Random.Range(0, prefabCount)];
                if (randomPrefab)
                {
                    NetworkPrefab.SpawnNetworkPrefab(randomPrefab, null, spawnTransform.transform.position, spawnTransform.transform.rotation, null, true, false, false, true);
                }
            }
        }
    }

    private void OnMined(ExplodeData? data)
    {
        if (networkObject == null)
        {
            return;
        }
        SpawnRandomPrefab();
        if (destroyParticle)
        {
            destroyParticle.PlayAndDestroy();
        }
        // Runs on every peer, so the rock vanishes everywhere; the transform and MeshRenderer read
        // below stay usable while inactive.
        base.gameObject.SetActive(value: false);
        if (networkObject.IsServer())
        {
            // The mesh bounds centre is used when there is a renderer, so ore spawns in the middle
            // of the visible rock rather than at its pivot.
            Vector3 spawnPosition = base.transform.position;
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer)
            {
                spawnPosition = meshRenderer.bounds.center;
            }
            int oreCount = 1;
            MineOre mineOre = null;
            bool bOrePicked = false;
            // Mid is picked 40% of the time (roll above 0.6); half of those, 20% overall, yield 2
            // pieces instead of 1.
            if (!bOrePicked && UnityEngine.Random.value > 0.6f)
            {
                oreCount = ((!(UnityEngine.Random.value > 0.8f)) ? 1 : 2);
                mineOre = orePrefab_Mid;
                bOrePicked = true;
                UnityEngine.Debug.Log("Mined Ore: Mid " + oreCount);
            }
            // Large is rolled only when Mid missed: 20% of the remaining 60%, so 12% overall,
            // always 1 piece.
            if (!bOrePicked && UnityEngine.Random.value > 0.8f)
            {
                oreCount = 1;
                mineOre = orePrefab_Large;
                bOrePicked = true;
                UnityEngine.Debug.Log("Mined Ore: Large " + oreCount);
            }
            // Small takes the remaining 48%. A fresh roll above 0.6 gives 3 pieces, above 0.3
            // gives 2, otherwise 1; for example 0.45 gives 2.
            if (!bOrePicked)
            {
                float value = UnityEngine.Random.value;
                oreCount = ((!(value > 0.6f)) ? ((!(value > 0.3f)) ? 1 : 2) : 3);
                mineOre = orePrefab_Small;
                bOrePicked = true;
                UnityEngine.Debug.Log("Mined Ore: Small " + oreCount);
            }
            if (mineOre)
            {
                for (int i = 0; i < oreCount; i++)
                {
                    // Each piece spawns at the same spot; the callback receives the spawned
                    // instance, and only an explosion break applies its force to the piece's
                    // Rigidbody.
                    NetworkPrefab.SpawnNetworkPrefab(mineOre.gameObject, delegate (HawkNetworkBehaviour mineOreInstance)
                    {
                        if (mineOreInstance)
                        {
                            if (data.HasValue)
                            {
                                data.Value.ApplyForce(mineOreInstance.GetComponent<Rigidbody>());
                            }
                        }
                    }, spawnPosition, base.transform.rotation, null, true, true, false, true);
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        // GetComponentElseParent lets a collider on a child of a hand tool count as a hit.
        if (UnityExtensions.GetComponentElseParent<HandTool>(collision.collider.gameObject) && Time.time - time >= 0.5f)
        {
            time = Time.time;
            handToolHitsRemaining--;
            if (collision.contactCount > 0)
            {
                ContactPoint contact = collision.GetContact(0);
                // The first contact point is sent to All so every peer, this one included, plays
                // the hit particle there.
                networkObject.SendRPC(RPC_CLIENT_ON_HANDTOOL_HIT, RPCRecievers.All, contact.point);
            }
            // With the counter starting at 3, the third counted hit breaks the rock, without any
            // explosion force.
            if (handToolHitsRemaining == 0)
            {
                Mine(null);
            }
        }
    }

    private void ClientOnMined(HawkNetReader reader, HawkRPCInfo info)
    {
        // Guards against a repeated RPC; OnMined then hides the rock and plays effects, while its
        // server-only branch skips ore spawning here.
        if (!bMined)
        {
            bMined = true;
            OnMined(null);
        }
    }

    private void ClientOnHandToolHit(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the contact point written by OnCollisionEnter's SendRPC.
        Vector3 position = reader.ReadVector3();
        ParticleManager.Instance.PopPlayPush(handToolHitParticlePrefab, position, Quaternion.identity, 1f, SoundRoom.None);
    }
}
