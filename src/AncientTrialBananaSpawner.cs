/*
 * Spawns a one-time burst of networked prefabs around a set of spawn points when the server
 * handles a button press, then plays a sound and an animation on every peer. OnButtonPressed sets
 * the bSpawned latch, starts SpawnCoroutine and sends an RPC that reaches ClientOnSpawned, which
 * acts only when the host sent it. The coroutine waits delaySpawningSeconds, then spawns amount
 * objects, one every 0.2 seconds, cycling through spawnTransforms in order.
 */
using FMODUnity;
using HawkNetworking;
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialBananaSpawner : HawkNetworkBehaviour
{
    /// <summary>
    /// Id assigned in RegisterRPCs; it must be registered before OnButtonPressed sends it.
    /// </summary>
    byte RPC_CLIENT_ON_SPAWNED;

    [SerializeField]
    GameObject[] prefabs;
    [SerializeField]
    Transform[] spawnTransforms;

    [SerializeField]
    int amount = 50;

    [SerializeField]
    float spawnRadius = 5.0f;

    [SerializeField, EventRef]
    string sound = "event:/Objects/TrialsMission/Objects_Trials_BananaCave_ButtonPress";

    [SerializeField]
    SoundRoomData soundRoomData;

    [SerializeField]
    float delaySpawningSeconds;

    [SerializeField]
    Animator animator;

    bool bSpawned;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_SPAWNED = networkObject.RegisterRPC(ClientOnSpawned);
    }

    public void OnButtonPressed()
    {
        // Only the first press handled on the server does anything, because clients return before
        // bSpawned is set.
        if (bSpawned) { return; }
        if (networkObject == null || !networkObject.IsServer()) { return; }
        bSpawned = true;

        if (spawnTransforms != null && spawnTransforms.Length > 0)
        {
            StartCoroutine(SpawnCoroutine());
        }

        // Sent even when no spawn points are assigned, so the sound and animation still play
        // without a spawn.
        networkObject.SendRPC(RPC_CLIENT_ON_SPAWNED, true, RPCRecievers.All);
    }

    IEnumerator SpawnCoroutine()
    {
        int spawnIndex = 0;
        // Created once so every iteration reuses the same yield instruction.
        WaitForSeconds delay = new WaitForSeconds(0.2f);

        yield return new WaitForSeconds(delaySpawningSeconds);

        for (int i = 0; i < amount; i++)
        {
            // The integer overload excludes the upper bound, so index runs from 0 to
            // prefabs.Length - 1.
            int index = Random.Range(0, prefabs.Length);
            GameObject prefab = prefabs[index];

            // The point is scaled onto the XZ plane; for example, (0.3, -0.5) with radius 5 gives
            // an offset of (1.5, 0, -2.5).
            Vector2 random = Random.insideUnitCircle;
            random *= spawnRadius;
            Vector3 pos = spawnTransforms[spawnIndex].position + new Vector3(random.x, 0, random.y);

            NetworkPrefab.SpawnNetworkPrefab(prefab, null, pos, Random.rotation, null, true, false, false, true);

            // Round-robin: with 3 transforms, spawns go to points 0, 1, 2, 0, 1 and so on.
            spawnIndex++;
            if (spawnIndex >= spawnTransforms.Length)
            {
                spawnIndex = 0;
            }

            yield return delay;
        }
    }

    void OnSpawned()
    {
        if (!string.IsNullOrEmpty(sound))
        {
            WobblySoundRoomManager.PlayOneShot(soundRoomData, sound, transform.position);
        }

        if (animator)
        {
            animator.SetBool("bPlay", true);
        }
    }

    void ClientOnSpawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores the call unless the host sent it.
        if (!info.sender.IsHost) { return; }

        OnSpawned();
    }

    /// <summary>
    /// Shows each spawn area as a red wire sphere of spawnRadius in the editor.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (spawnTransforms != null)
        {
            foreach (Transform trans in spawnTransforms)
            {
                if (trans)
                {
                    Gizmos.color = Color.red;
                    Gizmos.DrawWireSphere(trans.transform.position, spawnRadius);
                }
            }
        }
    }
}
