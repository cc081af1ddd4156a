/*
 * Brings a prop back to its starting pose when its network object is destroyed on the server. The
 * pose is captured in Awake. On destruction, the server asks WorldDynamicObject to respawn the
 * prop and moves the new object to that pose. It also adds a copy of this component to the new
 * object, carrying the same pose, so the chain continues. bHasBeenReplaced marks an instance whose
 * prop already has a successor, so that instance does not respawn again.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class RespawnPropWhenDestroyed : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Static, so a single quit stops respawns on every instance while objects are being torn down.
    /// </summary>
    private static bool bApplicationQuit = false;

    private Vector3 spawnPosition;
    private Quaternion spawnRotation;

    private bool bHasBeenReplaced;

    private void Awake()
    {
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();

        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        HawkNetworkBehaviour hawkNetworkBehaviour = GetComponent<HawkNetworkBehaviour>();

        // The destroy callback is hooked here when the network object already exists, and it is
        // hooked again in NetworkStart.
        if (hawkNetworkBehaviour.networkObject != null)
        {
            hawkNetworkBehaviour.networkObject.onDestroy.AddCallback(OnNetworkDestroy);
        }
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        networkObject.onDestroy.AddCallback(OnNetworkDestroy);
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        if (bHasBeenReplaced)
        {
            return;
        }

        bHasBeenReplaced = true;

        RespawnPropWhenDestroyed replacement = replacementObject.GetNetworkBehaviour().gameObject.AddComponent<RespawnPropWhenDestroyed>();

        if (replacement)
        {
            replacement.spawnPosition = spawnPosition;
            replacement.spawnRotation = spawnRotation;
        }
    }

    private void OnApplicationQuit()
    {
        bApplicationQuit = true;
    }

    private void OnNetworkDestroy(HawkNetworkObject networkObject)
    {
        if (!bApplicationQuit && networkObject.IsServer())
        {
            WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();

            if (worldDynamicObject != null && !bHasBeenReplaced)
            {
                // check distance to make sure objects with synced transform are getting the correct distance between transforms
                if (Vector3.Distance(transform.position, spawnPosition) >= 0.1f)
                {
                    // Only props destroyed 0.1 units or more from spawn come back; one destroyed 2
                    // units away is recreated. The new object gets its successor component before
                    // it is placed at the stored pose.
                    worldDynamicObject.RespawnObject_Internal((x) =>
                    {
                        OnReplacement(x.networkObject);

                        x.transform.SetPositionAndRotation(spawnPosition, spawnRotation);
                    });
                }
            }
        }
    }
}
