/*
 * Keeps one networked key in play. The server spawns it at the spawn point on network start. It
 * spawns again whenever the key enters any listed trigger or is destroyed, destroying the old key
 * before spawning the new one.
 */
using HawkNetworking;
using UnityEngine;

public class PuzzleWheelMechanics : HawkNetworkBehaviour
{
    [SerializeField]
    private GameObject keyPrefab;
    [SerializeField]
    private ColliderTriggerEvent[] triggerEvents;
    [SerializeField]
    private Transform spawnPoint;

    /// <summary>
    /// The current key, set only by the spawn callback; its destroy callback is what triggers a
    /// respawn when the key disappears.
    /// </summary>
    private HawkNetworkBehaviour keyInstance;
    private bool bRespawningKey;

    protected override void Awake()
    {
        base.Awake();

        if(triggerEvents != null)
        {
            foreach(ColliderTriggerEvent triggerEvent in triggerEvents)
            {
                if (triggerEvent)
                {
                    triggerEvent.onTriggerEnter.AddListener(new UnityEngine.Events.UnityAction<ColliderTriggerEvent, Collider>(OnColliderTriggerEnter));
                }
            }
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        if (keyInstance)
        {
            // Unhooks the key's destroy callback, so destroying the key later does not call back
            // into this object.
            keyInstance.networkObject.onDestroy.RemoveCallback(OnKeyInstanceDestroyed);
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer())
        {
            RespawnKey();
        }
    }

    private void RespawnKey()
    {
        if (networkObject == null) return;
        if (networkObject.IsServer() == false) return;
        if (spawnPoint == null) return;

        // Any call made before the spawn callback runs returns here, including one from the old
        // key's destroy callback, so only one spawn is pending at a time.
        if (bRespawningKey) return;

        bRespawningKey = true;

        if (keyInstance && keyInstance.networkObject != null)
        {
            keyInstance.networkObject.Destroy();
        }

        NetworkPrefab.SpawnNetworkPrefab(keyPrefab, (HawkNetworkBehaviour behaviour) =>
        {
            bRespawningKey = false;
            keyInstance = behaviour;
            keyInstance.networkObject.onDestroy.AddCallback(OnKeyInstanceDestroyed);
        }, spawnPoint.position, spawnPoint.rotation, null, true, false, false, true);
    }

    private void OnColliderTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        // Triggers fire on every peer, but RespawnKey does nothing off the server.
        if(keyInstance == null)
        {
            return;
        }

        if(keyInstance.gameObject == collider.gameObject)
        {
            RespawnKey();
        }
    }

    private void OnKeyInstanceDestroyed(HawkNetworkObject networkObject)
    {
        RespawnKey();
    }

}
