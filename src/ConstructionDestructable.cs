/*
 * Breaks a networked construction piece on the server and mirrors its broken or intact state to
 * clients through RPCs. A hard collision, spaced hand-tool hits, an explosion or a stability check
 * calls Destruct, which marks the piece and defers the work to a PerFrameManager run. The deferred
 * coroutine disables colliders, spawns broken-piece prefabs with the impact force and waits for
 * their spawn callbacks. It then hides the object, tells other peers the spawned network IDs and
 * raises the delegates. Clients wait briefly for those IDs to exist locally before hiding their
 * copy, and ServerResetDestructed reverses the whole break.
 */
using FMODUnity;
using HawkNetworking;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(ConstructionDestructableStability))]
[DisallowMultipleComponent]
public class ConstructionDestructable : HawkNetworkBehaviour, IExplode
{
    /// <summary>
    /// Paired with spawnTransforms by index modulo that array's length, so with three prefabs and
    /// two transforms, prefab 2 spawns at transform 0.
    /// </summary>
    [SerializeField] private GameObject[] brokenPrefabs;
    [SerializeField] private Transform[] spawnTransforms;

    [SerializeField] private BaseParticle handToolHitParticlePrefab;
    [SerializeField] private BaseParticleInstance[] breakParticles;
    /// <summary>
    /// When true the piece can be broken whatever isNotDestructableOverride returns; see
    /// IsDestructable.
    /// </summary>
    [SerializeField] private bool bIsDestructable = false;
    /// <summary>
    /// Number of spaced hand-tool hits needed to break the piece; copied into handToolHitsLeft at
    /// network start and on reset.
    /// </summary>
    [SerializeField] private byte handToolHitsLeftDefault = 2;

    [SerializeField, EventRef] private string wallCollapseSound = "event:/Objects/ConstructionJob/Objects_ConstructionJob_WallCollapse_Bricks";

    /// <summary>
    /// Compared with relative speed times the other body's mass, so a 40 kg body at 2 m/s reaches
    /// it exactly.
    /// </summary>
    private const float BreakForce = 80f;
    /// <summary>
    /// Each spawned broken piece picks a random delay in this range, in seconds, before it
    /// vanishes.
    /// </summary>
    private const float VanishPartsMin = 1f;
    private const float VanishPartsMax = 3f;

    public HawkFuncBool isNotDestructableOverride = new HawkFuncBool();
    /// <summary>
    /// Set on the server as soon as Destruct accepts a call, which makes further calls return
    /// early; clients set it from ClientSetDestructed.
    /// </summary>
    private bool bDestructed;
    private float handToolHitTime;
    private byte handToolHitsLeft;

    /// <summary>
    /// RPC ids assigned in RegisterRPCs, which must run before any SendRPC uses them.
    /// </summary>
    private byte RPC_CLIENT_SET_DESTRUCTED;
    private byte RPC_CLIENT_ON_HANDTOOL_HIT;

    /// <summary>
    /// Raised on the server after a break with the spawned IDs, or with null when no pieces were
    /// spawned; stability components listen to it.
    /// </summary>
    public Action<ConstructionDestructableData> onServerDestructedSpawnedData;
    public Action<ConstructionDestructable> onDestructed;
    public Action<ConstructionDestructable> onReset;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_DESTRUCTED = networkObject.RegisterRPC(ClientSetDestructed);
        RPC_CLIENT_ON_HANDTOOL_HIT = networkObject.RegisterRPC(ClientOnHandToolHit);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        handToolHitsLeft = handToolHitsLeftDefault;
    }

    public void Destruct(Vector3 force)
    {
        // Only the server decides a break; clients learn of it by RPC.
        if (networkObject == null || bDestructed)
            return;

        if (!networkObject.IsServer())
            return;

        if (!IsDestructable())
            return;

        // Set before the deferred work so a second hit in the same frame already returns early.
        bDestructed = true;

        // Make sure the transform and spawntransforms are updated after a collider has been knocked out using IK.
        PerFrameManager.Run(() =>
        {
            // Checked again because the object may have been deactivated, or the override changed,
            // before the deferred call runs.
            if (gameObject.activeInHierarchy && IsDestructable())
                StartCoroutine(ServerHandleDestruct(force));
        });
    }

    public void Explode(ExplodeData data)
    {
        // Force points away from the blast centre with length data.force, e.g. a blast 2 units to
        // the left with force 10 gives (10, 0, 0); a piece exactly at the centre gets a zero
        // vector.
        Vector3 force = transform.position - data.position;
        force = force.normalized * data.force;

        Destruct(force);
    }

    private IEnumerator ServerHandleDestruct(Vector3 force)
    {
        // Pieces spawn only when both arrays are non-empty; otherwise the object is hidden and
        // clients are told that no IDs follow.
        if (brokenPrefabs.Length > 0 && spawnTransforms.Length > 0)
        {
            ConstructionDestructableData destructableData = new ConstructionDestructableData();

            // Decremented in each spawn callback; the coroutine resumes once the count reaches
            // zero.
            int waitingFor = brokenPrefabs.Length;

            // Colliders go off before spawning so the broken pieces do not collide with the intact
            // piece.
            OnPreServerDestruct();

            for (int i = 0; i < brokenPrefabs.Length; i++)
            {
                Transform spawnTransform = spawnTransforms[i % spawnTransforms.Length];
                if (spawnTransform)
                {
                    NetworkPrefab.SpawnNetworkPrefab(brokenPrefabs[i], x =>
                    {
                        Rigidbody rigidbody = x.GetComponent<Rigidbody>();
                        if (rigidbody)
                            rigidbody.AddForce(force, ForceMode.Impulse);

                        waitingFor--;

                        destructableData.spawnedObjectIds.Add(x.networkObject.GetNetworkID());

                        // A piece whose spawn completes after a reset is destroyed at once instead
                        // of vanishing over time.
                        if (bDestructed)
                        {
                            float vanishTime = UnityEngine.Random.Range(VanishPartsMin, VanishPartsMax);
                            VanishComponent.VanishAndDestroy(x.gameObject, vanishTime);
                        }
                        else
                        {
                            x.networkObject.Destroy();
                        }
                    }, spawnTransform.position, spawnTransform.rotation);
                }
            }

            // Spawn callbacks may arrive on later frames, so the ID list is complete only after
            // this wait.
            yield return new WaitUntil(() => waitingFor <= 0);

            OnDestructed();

            if (bDestructed)
            {
                // The two payload booleans match ClientSetDestructed's reads: destructed, then
                // serialized IDs present.
                networkObject.SendRPC(RPC_CLIENT_SET_DESTRUCTED, true, RPCRecievers.AllExcludingOwner, true, true, destructableData.SerializeNonAlloc());
            }

            onServerDestructedSpawnedData?.Invoke(destructableData);
        }
        else
        {
            // Payload says destructed with no IDs, so clients hide their copy straight away.
            networkObject.SendRPC(RPC_CLIENT_SET_DESTRUCTED, true, RPCRecievers.AllExcludingOwner, true, false);

            OnDestructed();
            onServerDestructedSpawnedData?.Invoke(null);
        }
    }

    private void OnPreServerDestruct()
    {
        // Without the true argument only active children are returned; the reset uses the overload
        // that includes inactive ones.
        Collider[] colliders = GetComponentsInChildren<Collider>();
        foreach (Collider c in colliders)
        {
            c.enabled = false;
        }
    }

    private void OnDestructed()
    {
        bDestructed = true;

        // Hidden rather than destroyed so ServerResetDestructed can bring it back.
        gameObject.SetActive(false);

        if (!string.IsNullOrEmpty(wallCollapseSound))
            RuntimeManager.PlayOneShot(wallCollapseSound, transform.position);

        foreach (BaseParticleInstance particleInstance in breakParticles)
        {
            particleInstance.PopPlayPush();
        }

        onDestructed?.Invoke(this);
    }

    public void ServerResetDestructed()
    {
        // Only a destructed piece, and only on the server, can be reset.
        if (networkObject == null || !bDestructed)
            return;

        if (!networkObject.IsServer())
            return;

        bDestructed = false;
        handToolHitsLeft = handToolHitsLeftDefault;

        // Passing true includes inactive children, which matters because the broken object is
        // still inactive at this point.
        Collider[] colliders = GetComponentsInChildren<Collider>(true);
        foreach (Collider c in colliders)
        {
            c.enabled = true;
        }

        OnResetDestructed();

        // Sent to all peers with false so clients run OnResetDestructed; clearing the buffered
        // destruct message keeps late joiners from seeing the old break.
        networkObject.SendRPC(RPC_CLIENT_SET_DESTRUCTED, RPCRecievers.All, false);
        networkObject.ClearBuffered(RPC_CLIENT_SET_DESTRUCTED);
    }

    public void HandleCollisionEnter(Collision collision)
    {
        if (networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
            return;

        if (!IsDestructable())
            return;

        if (collision.rigidbody)
        {
            // Speed times mass, e.g. 20 m/s times 5 kg gives 100, which is at or above BreakForce
            // and breaks the piece.
            if (collision.relativeVelocity.magnitude * collision.rigidbody.mass >= BreakForce)
            {
                PlayerVehicleMovement playerVehicleMovement = collision.gameObject.GetComponentElseParent<PlayerVehicleMovement>();
                if (playerVehicleMovement)
                    playerVehicleMovement.ApplyPreviousVelocity();

                Destruct(collision.relativeVelocity);
            }

            // Hand-tool hits only count when a hit particle prefab is assigned.
            if (handToolHitParticlePrefab && collision.collider.gameObject.GetComponentElseParent<HandTool>())
            {
                // Contacts less than half a second apart are ignored, so one swing touching
                // several times counts once.
                if (Time.time - handToolHitTime >= 0.5f)
                {
                    handToolHitTime = Time.time;
                    handToolHitsLeft--;

                    if (collision.contactCount > 0)
                    {
                        ContactPoint contact = collision.GetContact(0);
                        HandToolHit(contact.point);
                    }

                    // With the default of 2, the second spaced hit breaks the piece.
                    if (handToolHitsLeft == 0)
                    {
                        Destruct(collision.relativeVelocity);
                    }
                }
            }
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        HandleCollisionEnter(collision);
    }

    private void HandToolHit(Vector3 point)
    {
        // Goes to the server, whose ClientOnHandToolHit spawns the hit particle at the contact
        // point.
        networkObject.SendRPC(RPC_CLIENT_ON_HANDTOOL_HIT, RPCRecievers.Server, point);
    }

    private void OnResetDestructed()
    {
        bDestructed = false;

        gameObject.SetActive(true);

        onReset?.Invoke(this);
    }

    private void ClientSetDestructed(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server has already applied the state itself, so it ignores this message.
        if (networkObject.IsServer())
            return;

        // Read order must match the server's payload: the destructed flag, then the IDs-present
        // flag, then the serialized data.
        bool bDestructed = reader.ReadBoolean();
        this.bDestructed = bDestructed;

        if (bDestructed)
        {
            bool bSpawnedObjectIdsValid = reader.ReadBoolean();
            if (bSpawnedObjectIdsValid)
            {
                ConstructionDestructableData data = reader.ReadBytesAndSize().Deserialize<ConstructionDestructableData>();

                if (data.spawnedObjectIds.Count > 0 && gameObject.activeInHierarchy)
                {
                    // Waits up to about three seconds for each spawned piece to exist locally
                    // before hiding the piece, so the debris and the collapse appear together.
                    StartCoroutine(ClientDestruct());

                    IEnumerator ClientDestruct()
                    {
                        float bailTime = Time.time;
                        for (int i = 0; i < data.spawnedObjectIds.Count; i++)
                        {
                            while (Time.time - bailTime < 3f && (HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(data.spawnedObjectIds[i]) == false))
                            {
                                yield return new WaitForEndOfFrame();

                                // Bail if network lagged and objects don't exist
                                if (Time.time - bailTime > 3f)
                                    yield break;
                            }
                        }

                        if (bDestructed)
                            OnDestructed();
                    }
                }
                else
                {
                    OnDestructed();
                }
            }
            else
            {
                OnDestructed();
            }
        }
        else
        {
            // A false flag means the server reset the piece.
            OnResetDestructed();
        }
    }

    private void ClientOnHandToolHit(HawkNetReader reader, HawkRPCInfo info)
    {
        Vector3 point = reader.ReadVector3();
        UnitySingleton<ParticleManager>.Instance.PopPlayPush(handToolHitParticlePrefab, point, Quaternion.identity);
    }

    public bool IsDestructable()
    {
        // Either condition makes the piece breakable: the serialized flag, or an override that
        // returns false.
        return bIsDestructable || !isNotDestructableOverride.Invoke();
    }

    public bool IsDestructed()
    {
        return bDestructed;
    }
}
