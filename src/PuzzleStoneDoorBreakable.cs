/*
 * Swaps a breakable stone door for a separately spawned parts object when it is exploded. On the
 * server, Explode spawns the parts prefab at the door's transform, sends the parts' network ID to
 * clients, schedules the door's network object for destruction after two seconds and hands the
 * explosion on to the parts. Each client waits until that parts object exists locally, moves the
 * door's child rigidbodies, plays the crack sound and hides the door.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class PuzzleStoneDoorBreakable : HawkNetworkBehaviour, IExplode {
    
    /// <summary>
    /// Assigned in RegisterRPCs; the message carries the parts' network ID as a uint, which
    /// ClientReplace reads back.
    /// </summary>
    private byte RPC_CLIENT_REPLACE;
    
    [SerializeField] private PuzzleStoneDoorBreakableParts partsPrefab;

    [SerializeField]
    [EventRef]
    private string crackSound = "event:/Objects/Temple/Objects_TempleDoorCrack";

    private bool bExplode;
    
    protected override void RegisterRPCs(HawkNetworkObject networkObject) {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    /// <summary>
    /// Once bExplode is set, further explosions are ignored; on clients, or with no partsPrefab
    /// assigned, the flag is never set and the call does nothing.
    /// </summary>
    public void Explode(ExplodeData data) {
        if (bExplode) {
            return;
        }
        
        // Server only
        if (networkObject != null && networkObject.IsServer() && partsPrefab) {
            bExplode = true;
            NetworkPrefab.SpawnNetworkPrefab(partsPrefab.gameObject, parts => {
                if (parts) {
                    if (parts is PuzzleStoneDoorBreakableParts partsNetworkBehaviour) {
                        bExplode = true;
                        // Send NId to Replace the existing object with the same replacement
                        networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.ClientOnly, parts.networkObject.GetNetworkID());
                        networkObject.Destroy(2f);
                        // Apply Explosion after sending the RPC since ExplodeData is called reference
                        partsNetworkBehaviour.Explode(data);
                    }
                }
            }, transform.position, transform.rotation);
        }
    }

    /// <summary>
    /// Runs on clients only, and the parts object may not exist there yet when the message arrives,
    /// so the work happens in the callback that receives it.
    /// </summary>
    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info) {
        uint partsNetworkID = reader.ReadUInt32();

        // Captured before the wait, so the offsets are applied from where the door stood when the
        // message came in.
        Vector3 position = transform.position;
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable<PuzzleStoneDoorBreakableParts>(partsNetworkID, x => {
            Rigidbody[] rigidbodies = GetComponentsInChildren<Rigidbody>();
            for (var i = 0; i < rigidbodies.Length; i++) {
                Vector3 localOffset = x.transform.InverseTransformVector(rigidbodies[i].position);
                rigidbodies[i].position = position + localOffset;
            }

            if (!string.IsNullOrEmpty(crackSound)) {
                RuntimeManager.PlayOneShot(crackSound, transform.position);   
            }

            gameObject.SetActive(false);
        }));
    }
}
