/*
 * Ties a named special scene to this object's lifetime: the server asks WorldManager to load it on
 * Start and to unload it on destroy.
 */
using HawkNetworking;
using UnityEngine;

public class LoadSpecialScene : MonoBehaviour
{
    [SerializeField]
    private string sceneName;

    private void Start()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer() && UnitySingleton<WorldManager>.Instance)
        {
            UnitySingleton<WorldManager>.Instance.LoadSpecialScene(sceneName);
        }
    }

    private void OnDestroy()
    {
        // The InstanceExists checks skip the unload when either manager is already gone.
        if (HawkNetworkManager.InstanceExists && HawkNetworkManager.DefaultInstance.IsServer() && UnitySingleton<WorldManager>.InstanceExists)
        {
            UnitySingleton<WorldManager>.Instance.UnloadSpecialScene(sceneName);
        }
    }
}
