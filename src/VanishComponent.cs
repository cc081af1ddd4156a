/*
 * Hides and shows a networked object, optionally with a particle effect, and can destroy it after
 * hiding. Static helpers find a VanishComponent on the target or its children, inactive ones
 * included, and route to server methods; these send the vanish RPC with a timestep and then apply
 * the change locally. Clients apply that RPC in ClientVanish only when its timestep is newer.
 * Local helpers skip the network, and objects without the component fall back to plain SetActive
 * or a server-side network destroy. Delayed destroys run in a coroutine, and OnDisable uses its
 * end time if the object is deactivated first.
 */
using System.Collections;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class VanishComponent : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Id returned by RegisterRPC for ClientVanish; it is valid only after RegisterRPCs has run,
    /// and every server send uses it.
    /// </summary>
    byte RPC_CLIENT_VANISH;

    [SerializeField]
    BaseParticle vanishParticlePrefab;
    [SerializeField]
    Transform overrideParticleTransform;

    /// <summary>
    /// Timestep of the last vanish RPC applied on this client; RPCs with an equal or lower timestep
    /// are dropped, e.g. after applying 10, a late 9 or a repeated 10 is ignored.
    /// </summary>
    ulong timestep = 0;

    /// <summary>
    /// Set by the first VanishAndDestroyDelay that starts a delay; while it is non-null, later
    /// delay requests are ignored.
    /// </summary>
    Coroutine coroutine = null;

    /// <summary>
    /// Time at which the running delay ends, or below zero when no delay is pending.
    /// </summary>
    float pendingDestroyTime = -1f;

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_VANISH = networkObject.RegisterRPC(ClientVanish);
    }

    /// <summary>
    /// With a VanishComponent the object is hidden after the delay and then destroyed; without one,
    /// only the server schedules the network destroy and the object stays visible until then, while
    /// clients do nothing.
    /// </summary>
    public static void VanishAndDestroy(GameObject gameObject, float seconds)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.VanishAndDestroyDelay(gameObject, seconds);
            return;
        }

        var networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            if(networkBehaviour.networkObject != null && networkBehaviour.networkObject.IsServer())
            {
                networkBehaviour.networkObject.Destroy(seconds);
            }
            return;
        }

        Debug.LogError("No " + typeof(HawkNetworkBehaviour) + " on gameobject " + gameObject.name + " please add one!");
    }

    /// <summary>
    /// Immediate variant: unlike the delayed one, the fallback hides the object itself before
    /// destroying it on the server.
    /// </summary>
    public static void VanishAndDestroy(GameObject gameObject)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.ServerVanishAndDestroy(gameObject);
            return;
        }

        var networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            if (networkBehaviour.networkObject != null && networkBehaviour.networkObject.IsServer())
            {
                networkBehaviour.gameObject.SetActive(false);
                networkBehaviour.networkObject.Destroy();
            }
            return;
        }

        Debug.LogError("No " + typeof(HawkNetworkBehaviour) + " on gameobject " + gameObject.name + " please add one!");
    }

    /// <summary>
    /// Local variants change only this machine's copy: no RPC is sent and no server check is made,
    /// so other peers are unaffected.
    /// </summary>
    public static void VanishLocal(GameObject gameObject)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.Vanish_Internal(gameObject);
            return;
        }

        var networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.gameObject.SetActive(false);
            return;
        }

        Debug.LogError("No " + typeof(HawkNetworkBehaviour) + " on gameobject " + gameObject.name + " please add one!");
    }

    public static void ReappearLocal(GameObject gameObject)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.Reappear_Internal(gameObject);
            return;
        }

        var networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.gameObject.SetActive(true);
            return;
        }

        Debug.LogError("No " + typeof(HawkNetworkBehaviour) + " on gameobject " + gameObject.name + " please add one!");
    }

    /// <summary>
    /// Networked hide with particles; unlike the Local helpers there is no SetActive fallback, so a
    /// missing component only logs an error.
    /// </summary>
    public static void Vanish(GameObject gameObject)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.ServerVanish(gameObject);
            return;
        }

        Debug.LogError("There is no " + typeof(VanishComponent) + " on " + gameObject.name + " please add one");
    }

    public static void Reappear(GameObject gameObject)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);
        if (vanishComponent)
        {
            vanishComponent.ServerReappear(gameObject);
            return;
        }

        Debug.LogError("There is no " + typeof(VanishComponent) + " on " + gameObject.name + " please add one");
    }

    /// <summary>
    /// Networked show or hide without particles; on a client the server call returns without
    /// effect.
    /// </summary>
    public static void SetVisible(GameObject gameObject, bool bVisible)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.ServerSetVisible(gameObject, bVisible);
            return;
        }

        Debug.LogError("There is no " + typeof(VanishComponent) + " on " + gameObject.name + " please add one");
    }

    public static void SetVisibleLocal(GameObject gameObject, bool bVisible)
    {
        VanishComponent vanishComponent = gameObject.GetComponentInChildren<VanishComponent>(true);

        if (vanishComponent)
        {
            vanishComponent.SetVisible_Internal(gameObject, bVisible);
            return;
        }

        var networkBehaviour = gameObject.GetComponent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.gameObject.SetActive(bVisible);
            return;
        }

        Debug.LogError("No " + typeof(HawkNetworkBehaviour) + " on gameobject " + gameObject.name + " please add one!");
    }

    /// <summary>
    /// The gameObject parameter is the object passed to the static helper, which may be a parent of
    /// this component; the coroutine acts on it, not on this.gameObject.
    /// </summary>
    void VanishAndDestroyDelay(GameObject gameObject, float seconds)
    {
        if(coroutine == null)
        {
            if (!this.gameObject.activeInHierarchy)
            {
                // A hidden object cannot run the delay, so the network destroy is scheduled directly.
                if (networkObject != null && networkObject.IsServer())
                {
                    networkObject.Destroy(seconds);
                    networkObject = null;
                }
                return;
            }
            // Recorded so OnDisable can compute the remaining time, e.g. Time.time 12 and seconds
            // 3 give 15, and a disable at 13 then schedules Destroy(2).
            pendingDestroyTime = Time.time + seconds;
            coroutine = StartCoroutine(Delay());
        }

        IEnumerator Delay()
        {
            yield return new WaitForSeconds(seconds);
            // Cleared before ServerVanishAndDestroy hides the object, so the OnDisable that hiding
            // can trigger does not schedule a second destroy.
            pendingDestroyTime = -1f;

            ServerVanishAndDestroy(gameObject);
        }
    }

    void OnDisable()
    {
        // Deactivation halts the delay, so the network destroy is scheduled for the remaining time.
        if (pendingDestroyTime >= 0f && networkObject != null && networkObject.IsServer())
        {
            // Clamps to zero when the end time has already passed.
            networkObject.Destroy(Mathf.Max(0f, pendingDestroyTime - Time.time));
            networkObject = null;
        }
        pendingDestroyTime = -1f;
    }

    /// <summary>
    /// Hides through the static Vanish path (RPC plus particles), then destroys over the network
    /// after two seconds; clearing networkObject makes every later server method on this component
    /// return early, so the destroy is issued once.
    /// </summary>
    void ServerVanishAndDestroy(GameObject gameObject)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        VanishComponent.Vanish(gameObject);
        networkObject.Destroy(2.0f);
        networkObject = null;
    }

    void ServerSetVisible(GameObject gameObject, bool bVisible)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;

        // Payload is timestep, vanish flag (!bVisible) and a false particle flag, so clients take
        // the plain SetActive branch in ClientVanish.
        networkObject.SendRPC(RPC_CLIENT_VANISH, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), !bVisible, false);

        SetVisible_Internal(gameObject, bVisible);
    }

    void SetVisible_Internal(GameObject gameObject, bool bVisible)
    {
        gameObject.SetActive(bVisible);
    }

    void ServerVanish(GameObject gameObject)
    {
        // Skips targets already hidden in the hierarchy, so no RPC is sent for a change that would
        // do nothing.
        if (networkObject == null || !networkObject.IsServer() || !gameObject.activeInHierarchy)
            return;

        // Payload true, true makes clients hide with particles via Vanish_Internal; the server
        // applies its own change after sending, since ClientVanish ignores the call on the server.
        networkObject.SendRPC(RPC_CLIENT_VANISH, true, RPCRecievers.All, HawkNetworkManager.DefaultInstance.GetTimestep(), true, true);

        Vanish_Internal(gameObject);
    }

    void ServerReappear(GameObject gameObject)
    {
        // Only targets currently hidden in the hierarchy can reappear.
        if (networkObject == null || !networkObject.IsServer() || gameObject.activeInHierarchy)
            return;
        
        // Payload false, true makes clients run Reappear_Internal.
        networkObject.SendRPC(RPC_CLIENT_VANISH, RPCRecievers.Others, HawkNetworkManager.DefaultInstance.GetTimestep(), false, true);
        networkObject.ClearBuffered(RPC_CLIENT_VANISH);

        Reappear_Internal(gameObject);
    }

    void Reappear_Internal(GameObject gameObject)
    {
        // Activates before playing the particle because PlayVanishParticle needs this component
        // active in the hierarchy, which it is not while a parent target is inactive.
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
            PlayVanishParticle();
        }
    }

    void Vanish_Internal(GameObject gameObject)
    {
        // Plays the particle before deactivating for the same reason: once the target is inactive,
        // PlayVanishParticle would skip the effect.
        if (gameObject.activeSelf)
        {
            PlayVanishParticle();
            gameObject.SetActive(false);
        }
    }

    void PlayVanishParticle()
    {
        // Falls back to this component's own transform and keeps it, so later effects use the same
        // spawn pose source.
        if (!overrideParticleTransform)
        {
            overrideParticleTransform = transform;
        }

        if (vanishParticlePrefab && gameObject.activeInHierarchy && ParticleManager.InstanceExists)
        {
            UnitySingleton<ParticleManager>.Instance.PopPlayPush(vanishParticlePrefab, overrideParticleTransform.position, overrideParticleTransform.rotation, 1.0f);
        }
    }

    void ClientVanish(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the change locally when sending, so it ignores the RPC.
        if (networkObject.IsServer())
            return;

        ulong rpctimestep = reader.ReadUInt64();
        if (timestep >= rpctimestep)
        {
            return;
        }

        timestep = rpctimestep;

        // Read order must match the SendRPC arguments: timestep, vanish flag, particle flag.
        bool bVanish = reader.ReadBoolean();
        bool bUseParticles = reader.ReadBoolean();

        // Use particles
        if (bUseParticles)
        {
            if (bVanish)
            {
                Vanish_Internal(gameObject);
            }
            else
            {
                Reappear_Internal(gameObject);
            }
        }
        else
        {
            SetVisible_Internal(gameObject, !bVanish);
        }
    }
}
