/*
 * On Start, spawns a networked copy of replacePrefab at this object's position and rotation and
 * reports the spawned behaviour through onSpawnedReplacement. It then destroys its own GameObject,
 * whether or not a prefab is set.
 */
using System;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(ToolChunkSorter))]
public class ReplaceProp : MonoBehaviour
{
    /// <summary>
    /// Must be assigned before Start; it is invoked only with a non-null spawned behaviour.
    /// </summary>
    public Action<HawkNetworkBehaviour> onSpawnedReplacement;

    [UnityEngine.SerializeField]
    private GameObject replacePrefab;

    private void Start()
    {
        if (replacePrefab)
        {
            // dont allow client sided object spawns
            NetworkPrefab.SpawnNetworkPrefab(replacePrefab, (HawkNetworkBehaviour spawnedReplacement) =>
            {
                if (spawnedReplacement != null)
                {
                    onSpawnedReplacement?.Invoke(spawnedReplacement);
                }
            }, transform.position, transform.rotation, null, true, true, false, true);
        }

        // replace yourself
        Destroy(gameObject);
    }
}
