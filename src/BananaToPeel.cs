/*
 * Turns a thrown banana into a banana peel where it lands. A qualifying hit must be against a
 * listed world layer, on a body with no rigidbody or a kinematic one, and on a surface facing
 * mostly upward. On such a hit it spawns the peel prefab at the contact point, schedules its own
 * destruction in two seconds and broadcasts the new peel's network id. Each receiver waits until
 * that id resolves to a local object, plays the split sound at the peel and hides the banana. A
 * banana not consumed this way is destroyed ten seconds after NetworkPost.
 */
#region

using System;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

#endregion

public class BananaToPeel : HawkNetworkSubBehaviour
{
    private byte RPC_CLIENT_REPLACE;

    [SerializeField]
    [EventRef]
    private string splitSound = "event:/Objects/GorillaCave/Objects_BananaBackPack_BananaHitsFloor";

    [SerializeField]
    private HawkNetworkBehaviour bananaPeelPrefab;

    /// <summary>
    /// Invoked with the spawned peel inside the spawn callback, before the replace RPC is sent.
    /// </summary>
    public Action<HawkNetworkBehaviour> onServerBananaPeelSpawned;

    /// <summary>
    /// Built in NetworkStart; collisions before then see an empty mask and are ignored.
    /// </summary>
    private int collisionMask;

    /// <summary>
    /// Set once a peel spawn has begun so further bounces cannot spawn more peels.
    /// </summary>
    private bool bSpawning;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REPLACE = networkObject.RegisterRPC(ClientReplace);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        collisionMask = LayerMask.GetMask("Terrain", "Default", "World", "CameraCollide", "Building", "MeshDisplacement");
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        networkObject.Destroy(10f);
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (bSpawning)
        {
            return;
        }

        // Shifts 1 by the hit object's layer index and tests that bit against the mask; for
        // example, a layer index of 8 that is not in the mask gives 0, and the hit is ignored.
        if ((1 << collision.collider.gameObject.layer & collisionMask) == 0)
        {
            return;
        }

        // Colliders on non-kinematic rigidbodies never produce a peel.
        if (collision.rigidbody && !collision.rigidbody.isKinematic)
        {
            return;
        }

        if (bananaPeelPrefab && collision.contactCount > 0)
        {
            var hitPoint = collision.GetContact(0);

            // The normal's vertical component must be at least 0.7, a slope under about 45.6
            // degrees, so walls and ceilings are skipped.
            if (Vector3.Dot(Vector3.up, hitPoint.normal) < 0.7f)
            {
                return;
            }

            // LookRotation points forward along the normal, then the 90 degree turn about X maps
            // the peel's local up onto that axis, so the peel's up matches the surface normal.
            var rot = Quaternion.LookRotation(hitPoint.normal, Vector3.up) * Quaternion.AngleAxis(90, Vector3.right);

            networkObject.Destroy(2f);
            bSpawning = true;

            NetworkPrefab.SpawnNetworkPrefab(bananaPeelPrefab.gameObject, x =>
            {
                if (x)
                {
                    onServerBananaPeelSpawned?.Invoke(x);
                    networkObject.SendRPC(RPC_CLIENT_REPLACE, RPCRecievers.All, x.networkObject.GetNetworkID());
                }
            }, hitPoint.point, rot, null, true, true, false);
        }
    }

    private void ClientReplace(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
        {
            return;
        }

        var bananaPeelNetID = reader.ReadUInt32();

        // The RPC can arrive before the peel exists on this client, so the handler waits for the
        // id; the banana is hidden even if the lookup yields nothing.
        StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(bananaPeelNetID, x =>
        {
            if (x)
            {
                if (!string.IsNullOrEmpty(splitSound))
                {
                    RuntimeManager.PlayOneShot(splitSound, x.transform.position);
                }
            }

            gameObject.SetActive(false);
        }));
    }
}
