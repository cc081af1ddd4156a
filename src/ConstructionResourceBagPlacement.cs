/*
 * Shows the first bagsVisible entries of an ordered array of bag objects. The server sets the
 * count through an RPC to all peers that carries the server timestep, so older updates are
 * dropped. When a bag becomes visible, its first child is slid up one unit over one second in
 * fixed steps. The colliderFix dictionary tracks these slides so a bag toggled mid-slide has its
 * coroutine stopped and its child restored. After each change the mesh combiner is rerun; an
 * increase also plays a sound on each peer.
 */
using FMODUnity;
using HawkNetworking;
using MeshCombineStudio;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ConstructionResourceBagPlacement : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_ON_BAGS_VISIBLE_CHANGED;

    [SerializeField]
    private GameObject[] resourcesBags;

    [SerializeField]
    private MeshCombiner meshCombiner;

    [SerializeField, EventRef]
    private string addedBagSound;

    /// <summary>
    /// Changed only in ClientOnBagsVisibleChanged, so the server's value moves when its own
    /// broadcast RPC arrives.
    /// </summary>
    private ushort bagsVisible;
    /// <summary>
    /// Highest server timestep applied so far; an RPC with a smaller timestep is ignored.
    /// </summary>
    private ulong lastChangedTimestep;
    private Dictionary<GameObject, ConstructionResourceBagPlacementColliderFix> colliderFix
        = new Dictionary<GameObject, ConstructionResourceBagPlacementColliderFix>();

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_ON_BAGS_VISIBLE_CHANGED = networkObject.RegisterRPC(ClientOnBagsVisibleChanged);
    }
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        OnBagsVisibleChanged();
    }

    /// <summary>
    /// Shared yield instruction reused by every slide coroutine, so each fixed step allocates
    /// nothing.
    /// </summary>
    private static WaitForFixedUpdate staticFixedUpdate = new WaitForFixedUpdate();

    private void OnBagsVisibleChanged()
    {
        if(resourcesBags != null)
        {
            for (int i = 0; i < resourcesBags.Length; i++)
            {
                GameObject gameObject = resourcesBags[i];
                if (gameObject)
                {
                    // With bagsVisible 3, bags at indices 0, 1 and 2 are active and every later
                    // bag is hidden.
                    bool bVisible = i < bagsVisible;
                    // Only bags whose active state actually flips are touched, so bags that are
                    // already visible keep any slide still in progress.
                    if (bVisible != gameObject.activeSelf)
                    {
                        gameObject.SetActive(bVisible);

                        // A bag that flips while its slide runs has the coroutine stopped and its
                        // first child put back at the recorded start position before anything else
                        // happens.
                        if (colliderFix.TryGetValue(gameObject, out ConstructionResourceBagPlacementColliderFix colliderFixData))
                        {
                            StopCoroutine(colliderFixData.coroutine);

                            // Reset collider over if we've already messed with it
                            if (gameObject && gameObject.transform.childCount > 0)
                            {
                                gameObject.transform.GetChild(0).localPosition = colliderFixData.colliderStartLocalPos;
                            }
                            colliderFix.Remove(gameObject);
                        }

                        // The first child is treated as the part to slide. Its local position is
                        // recorded before the coroutine moves it, so it can be restored if the
                        // slide is interrupted.
                        if (bVisible && gameObject.transform.childCount > 0)
                        {
                            ConstructionResourceBagPlacementColliderFix colliderFix = new ConstructionResourceBagPlacementColliderFix
                            {
                                colliderStartLocalPos = gameObject.transform.GetChild(0).transform.localPosition,
                                coroutine = StartCoroutine(ColliderFixCoroutine(gameObject))
                            };
                            this.colliderFix.Add(resourcesBags[i], colliderFix);
                        }
                    }
                }
            }
        }

        if (meshCombiner)
        {
            meshCombiner.CombineAll();
        }
    }

    /// <summary>
    /// Moves the first child from one unit below its current world position back up to that
    /// position over about one second, stepping on each fixed update. At the end it removes its own
    /// dictionary entry.
    /// </summary>
    private IEnumerator ColliderFixCoroutine(GameObject gameObject)
    {
        Vector3 colliderPlacementTo = gameObject.transform.GetChild(0).position;
        Vector3 colliderPlacementFrom = colliderPlacementTo - Vector3.up;

        Transform collider = gameObject.transform.GetChild(0);

        collider.position = colliderPlacementFrom;

        float animateTimeOffset = Time.time;
        float animateTime = 0.0f;
        float animateDuration = 1.0f;

        while (animateTime <= 1.0f)
        {
            yield return staticFixedUpdate;

            animateTime = (Time.fixedTime - animateTimeOffset) / animateDuration;
            collider.position = Vector3.Lerp(colliderPlacementFrom, colliderPlacementTo, animateTime);
        }

        colliderFix.Remove(gameObject);
    }

    /// <summary>
    /// The change reaches every peer, the host included, through the RPC, so the early-out
    /// compares against the last value applied.
    /// </summary>
    public void ServerSetBagsVisible(ushort bagsVisible)
    {
        if(this.bagsVisible == bagsVisible)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // The timestep is written before the count, matching the order in which
        // ClientOnBagsVisibleChanged reads them.
        networkObject.SendRPC(RPC_CLIENT_ON_BAGS_VISIBLE_CHANGED, true, RPCRecievers.All, 
            HawkNetworkManager.DefaultInstance.GetTimestep(),
            bagsVisible);
    }

    public int GetBagsVisible()
    {
        return bagsVisible;
    }

    /// <summary>
    /// Accepts the RPC only from the host. An equal timestep still passes, and the sound plays only
    /// when the count increases.
    /// </summary>
    private void ClientOnBagsVisibleChanged(HawkNetReader reader, HawkRPCInfo info)
    {
        if(!info.sender.IsHost)
        {
            return;
        }

        ulong serverTimestep = reader.ReadUInt64();
        if(serverTimestep < lastChangedTimestep)
        {
            // Arrived out of order
            return;
        }
        lastChangedTimestep = serverTimestep;

        ushort newBagsVisible = reader.ReadUInt16();
        if (bagsVisible != newBagsVisible)
        {
            if(bagsVisible < newBagsVisible)
            {
                if(!string.IsNullOrEmpty(addedBagSound))
                {
                    FMODUnity.RuntimeManager.PlayOneShot(addedBagSound, transform.position);
                }
            }

            bagsVisible = newBagsVisible;
            OnBagsVisibleChanged();
        }
    }
}
