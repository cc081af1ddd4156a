/*
 * On Start, the server rolls once. If the roll passes, it spawns one randomly chosen networked
 * prefab from dynamicObjects at this transform's pose. The gizmo marks the spot in the editor.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class SingleRandomObjectSpawner : MonoBehaviour
{
    [UnityEngine.SerializeField]
    [UnityEngine.Range(0, 1)]
    private float chance = 0.5f;

    [UnityEngine.SerializeField]
    private DynamicObject[] dynamicObjects;

    [SerializeField]
    private string gizmosTextureString;

    private void Start()
    {
        // Passes when Random.value is at most chance: 0.5 spawns about half the time, 1 always
        // passes, and 0 almost never does.
        if (Random.value > chance)
        {
            return;
        }

        // ensure im the server
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }

        if (dynamicObjects == null || dynamicObjects.Length == 0)
        {
            return;
        }

        // select object
        int index = Random.Range(0, dynamicObjects.Length);
        // Integer Random.Range excludes the upper bound, so index stays within 0 to Length-1.
        DynamicObject dynObject = dynamicObjects[index];

        if (dynObject)
        {
            NetworkPrefab.SpawnNetworkPrefab(dynObject.gameObject, null, transform.position, transform.rotation, null, true, false, false, true);
        }
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube(transform.position, Vector3.one);

        if (!string.IsNullOrEmpty(gizmosTextureString))
        {
            Gizmos.DrawIcon(transform.position, gizmosTextureString);
        }
    }
}
