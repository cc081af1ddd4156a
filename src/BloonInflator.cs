/*
 * Server-side flow: a player's interaction sends ServerInflate to the server, which broadcasts
 * ClientInflate to play the effects and starts the Inflating coroutine. After inflateTime the
 * coroutine spawns the prefab and broadcasts ClientBloonSpawned, carrying the new balloon's
 * network ID and a success flag. Each peer that receives ClientBloonSpawned waits for that balloon
 * to exist locally before raising onBloonSpawned. The bInflating flag is shared by
 * IsAvaliableToEnter, ServerInflate and both client RPCs: ClientInflate sets it and
 * ClientBloonSpawned clears it.
 */
using FMODUnity;
using HawkNetworking;
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Balloon pump. Interacting asks the server to blow up a balloon; after the inflate time the server
/// spawns it at the nozzle, and every peer raises onBloonSpawned once that balloon exists there.
/// One balloon is blown at a time.
/// </summary>
public class BloonInflator : ActionInteract, IHawkNetworkSubBehaviour
{
    public Action<BloonInflatorBloon> onBloonSpawned;

    [SerializeField]
    private BloonInflatorBloon bloonPrefab;
    [SerializeField]
    private Transform spawnPoint;
    [SerializeField]
    private float inflateTime = 2.0f;
    [SerializeField]
    private Animator animator;
    [SerializeField]
    [EventRef]
    private string inflateSound;

    /// <summary>
    /// These ids stay unset until RegisterRPCs runs, so sending any of them before then uses the
    /// wrong id.
    /// </summary>
    private byte RPC_SERVER_INFLATE;
    private byte RPC_CLIENT_INFLATE;
    private byte RPC_CLIENT_BLOON_SPAWNED;

    private HawkNetworkObject networkObject;

    private bool bInflating;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_SERVER_INFLATE = networkObject.RegisterRPC(ServerInflate);
        RPC_CLIENT_INFLATE = networkObject.RegisterRPC(ClientInflate);
        RPC_CLIENT_BLOON_SPAWNED = networkObject.RegisterRPC(ClientBloonSpawned);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController) && !bInflating && bloonPrefab;
    }

    protected override void OnInteract(PlayerController playerController)
    {
        // networkObject is only assigned in NetworkStart, so an interaction before then sends
        // nothing.
        if (networkObject is null)
        {
            return;
        }

        networkObject.SendRPC(RPC_SERVER_INFLATE, RPCRecievers.Server);
    }

    private void ServerInflate(HawkNetReader reader, HawkRPCInfo info)
    {
        // Checked again on the server because IsAvaliableToEnter only saw the sender's own state,
        // and two players may interact at the same moment.
        if (!networkObject.IsServer() || bInflating || !bloonPrefab)
        {
            return;
        }

        networkObject.SendRPC(RPC_CLIENT_INFLATE, RPCRecievers.All);
        StartCoroutine(Inflating());
    }

    private IEnumerator Inflating()
    {
        yield return new WaitForSeconds(inflateTime);

        // Falls back to the pump's own transform when no spawn point is assigned.
        Transform spawnTransform = spawnPoint ? spawnPoint : transform;
        NetworkPrefab.SpawnNetworkPrefab(bloonPrefab.gameObject, (x) =>
        {
            // Sent even when the spawn failed, so every peer stops inflating.
            BloonInflatorBloon bloon = x as BloonInflatorBloon;
            // Sent as the ID first, then the flag, matching the order ClientBloonSpawned reads
            // them in. On failure the ID is 0u, which keeps the value a uint.
            networkObject.SendRPC(RPC_CLIENT_BLOON_SPAWNED, RPCRecievers.All, bloon ? bloon.networkObject.GetNetworkID() : 0u, (bool)bloon);
        }, spawnTransform.position, spawnTransform.rotation, null, true, true);
    }

    private void ClientInflate(HawkNetReader reader, HawkRPCInfo info)
    {
        bInflating = true;

        if (animator)
        {
            animator.SetTrigger("tInflate");
        }

        if (!string.IsNullOrEmpty(inflateSound))
        {
            RuntimeManager.PlayOneShot(inflateSound, transform.position);
        }
    }

    private void ClientBloonSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // Cleared before the flag is read, so a failed spawn still lets the pump be used again.
        bInflating = false;

        uint bloonID = reader.ReadUInt32();
        if (reader.ReadBoolean())
        {
            // The balloon may reach this peer after the RPC does.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<BloonInflatorBloon>(bloonID, (bloon) =>
            {
                // The wait may end without a balloon, so the event is raised only for one that was
                // found.
                if (bloon)
                {
                    onBloonSpawned?.Invoke(bloon);
                }
            }));
        }
    }
}
