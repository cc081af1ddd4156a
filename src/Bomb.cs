/*
 * A grabbable bomb whose fuse the server lights when the last hand lets go of it or when another
 * explosion reaches it, and which explodes after a delay. Only the server runs the timing: Fuse
 * checks its guards, tells every peer to play the fuse particle, and starts ExplodeFuseDelay
 * through Fuse_Internal. When the wait ends, Explode sends the explode RPC to the other peers and
 * runs Explode_Internal locally. A bomb placed in the scene is first swapped for its replacement,
 * which carries the fuse instead.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class Bomb : GrabStat, IGrabInteract, IExplode, IHawkNetworkSubBehaviour
{
    /// <summary>
    /// Seconds between lighting the fuse and the explosion, unless a caller passes an override.
    /// </summary>
    [SerializeField]
    private float fuseTime = 6f;

    [SerializeField]
    private BaseParticle fuseParticle;

    [SerializeField]
    private ExplosionParticle explosionParticle;

    /// <summary>
    /// RPC ids are assigned by RegisterRPCs and are only meaningful after that call.
    /// </summary>
    byte RPC_CLIENT_PLAY_FUSE;
    byte RPC_CLIENT_EXPLODE;

    private HawkNetworkObject networkObject;

    /// <summary>
    /// Set when the fuse starts or the bomb explodes, so a bomb can be fused at most once.
    /// </summary>
    private bool bFuseActivated;

    public void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_PLAY_FUSE = networkObject.RegisterRPC(ClientPlayFuse);
        RPC_CLIENT_EXPLODE = networkObject.RegisterRPC(ClientExplode);
    }

    public void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void NetworkPost(HawkNetworkObject networkObject)
    {
    }

    public void Explode(ExplodeData data)
    {
        // Chain reaction: a nearby explosion lights a fuse scaled to its radius, so radius 20
        // gives 20 × 0.1 = 2 seconds instead of fuseTime.
        Fuse(data.radius * 0.1f);
    }

    public void Explode()
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        networkObject.SendRPC(RPC_CLIENT_EXPLODE, RPCRecievers.AllButSender);
        Explode_Internal();
    }

    private void Explode_Internal()
    {
        bFuseActivated = true;

        if (explosionParticle)
        {
            explosionParticle.PlayAndDestroy();
        }

        if (fuseParticle)
        {
            fuseParticle.Stop();
        }

        gameObject.SetActive(false);

        // Clients also reach this method through the RPC, but only the server removes the network
        // object, one second later.
        if (networkObject.IsServer())
        {
            networkObject.Destroy(1f);
        }
    }

    protected override void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnLastRelease(character, handJoint);
        Fuse();
    }

    private void Fuse(float? fuseTimeOverride = null)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        if (bFuseActivated)
            return;

        if (!fuseParticle)
            return;

        if (!gameObject.activeInHierarchy)
            return;

        float fuse = fuseTime;
        if(fuseTimeOverride != null)
        {
            fuse = fuseTimeOverride.Value;
        }

        // Sent to everyone, the server included, since the server does not play the fuse particle
        // itself in this method.
        networkObject.SendRPC(RPC_CLIENT_PLAY_FUSE, true, RPCRecievers.All);

        // A scene bomb is not timed itself. The replacement that WorldDynamicObject creates
        // receives the captured fuse time through Fuse_Internal, which skips the guards above, and
        // this object returns without starting a timer.
        if(networkObject.IsSceneNetworkObject())
        {
            WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
            if(worldDynamicObject)
            {
                worldDynamicObject.onReplacement += delegate (HawkNetworkObject x)
                {
                    HawkNetworkBehaviour behaviour = x.GetNetworkBehaviour();
                    if(behaviour)
                    {
                        Bomb replacementOwner = behaviour.GetComponent<Bomb>();
                        if(replacementOwner)
                        {
                            replacementOwner.Fuse_Internal(fuse);
                        }
                    }
                };
                worldDynamicObject.ForceReplacement();
                return;
            }
        }

        Fuse_Internal(fuse);
    }

    private void Fuse_Internal(float fuseTime)
    {
        if (bFuseActivated)
            return;

        bFuseActivated = true;

        StartCoroutine(ExplodeFuseDelay(fuseTime));
    }

    private System.Collections.IEnumerator ExplodeFuseDelay(float fuseTime)
    {
        yield return new WaitForSeconds(fuseTime);
        Explode();
    }

    private void ClientExplode(HawkNetReader reader, HawkRPCInfo info)
    {
        Explode_Internal();
    }

    private void ClientPlayFuse(HawkNetReader reader, HawkRPCInfo info)
    {
        if (fuseParticle)
        {
            fuseParticle.Play();
        }
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }
}
