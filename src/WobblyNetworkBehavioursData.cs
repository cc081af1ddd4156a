/*
 * Registers and unregisters a set of addressable network prefabs with the default network manager.
 * A flag makes each call pair up, so double registration or unregistration is logged and ignored.
 * The flag is not serialized and OnValidate clears it.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.AddressableAssets;

[CreateAssetMenu(fileName = "WobblyNetworkBehavioursData", menuName = "ScriptableObjects/Data/WobblyNetworkBehavioursData", order = 1)]
public class WobblyNetworkBehavioursData : ScriptableObject
{
    // Public
    public void Register()
    {
        // Validate
        if (bRegistered)
        {
            Debug.LogError("Already registered");
            return;
        }
        // The flag is set before the manager check, so with no manager present this still counts
        // as registered and a later Register is refused.
        bRegistered = true;

        // Validate if we have a valid network manager
        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.RegisterPrefabs(networkBehaviourReferences);
        }
    }

    public void Unregister()
    {
        // Validate
        if (!bRegistered)
        {
            Debug.LogError("Not registered");
            return;
        }
        // Cleared even when no manager exists to unregister from.
        bRegistered = false;

        // Validate if we have a valid network manager
        if (HawkNetworkManager.DefaultInstance)
        {
            HawkNetworkManager.DefaultInstance.UnregisterPrefabs(networkBehaviourReferences);
        }
    }

    // Private
    [SerializeField] private AssetReference[] networkBehaviourReferences;
    private bool bRegistered = false;

    /// <summary>
    /// Resets the flag whenever the asset is validated in the editor, so a fresh Register is
    /// accepted after edits.
    /// </summary>
    private void OnValidate()
    {
        bRegistered = false;
    }
}
