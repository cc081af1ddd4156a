/// <summary>
/// Tracks which DynamicObject or PlayerVehicle network behaviours overlap this trigger, counting
/// colliders per behaviour so that an object with several colliders is reported as entered once and
/// as exited only when its last collider leaves. On entry the trigger subscribes to the behaviour's
/// onDestroy, so a destroyed object is also reported as exited and dropped. The dictionary holds
/// the collider counts, and the list keeps entry order for GetNetworkBehaviours and DestroyAll.
/// Every path that adds or removes an entry updates both together.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
public class NetworkBehaviourTrigger : UnityEngine.MonoBehaviour
{
    public delegate void NetworkBehaviourTriggerEvent(HawkNetworking.HawkNetworkBehaviour dynamicObject);

    public NetworkBehaviourTriggerEvent onNetworkBehaviourEntered;
    public NetworkBehaviourTriggerEvent onNetworkBehaviourExited;

    [UnityEngine.SerializeField]
    private bool bAllowedDynamicObjects = true;
    [UnityEngine.SerializeField]
    private bool bAllowedVehicles = true;

    /// <summary>
    /// Overlapping collider count per behaviour. For example, a vehicle with a body collider and a
    /// cabin collider reaches 2 and must fall back to 0 before it counts as exited.
    /// </summary>
    private System.Collections.Generic.Dictionary<HawkNetworking.HawkNetworkBehaviour, int> behaviourDict = new System.Collections.Generic.Dictionary<HawkNetworking.HawkNetworkBehaviour, int>();
    private System.Collections.Generic.List<HawkNetworking.HawkNetworkBehaviour> networkBehaviours = new System.Collections.Generic.List<HawkNetworking.HawkNetworkBehaviour>();

    public void DestroyAll()
    {
        // Walks the list from the end, because OnNetworkBehaviourDestroyed removes entries from
        // this same list; an entry removed during the loop then does not shift the entries still
        // to be visited.
        for (int i = networkBehaviours.Count - 1; i >= 0; i--)
        {
            // Unity's bool conversion is false for destroyed objects. Those, and behaviours that
            // don't implement IDestoryGameObject, are skipped.
            if (networkBehaviours[i])
            {
                IDestoryGameObject destoryGameObject = networkBehaviours[i] as IDestoryGameObject;
                if (destoryGameObject != null)
                {
                    destoryGameObject.DestroyGameObject();
                }
            }
        }
    }

    private void OnNetworkBehaviourEnter(HawkNetworking.HawkNetworkBehaviour networkBehaviour)
    {
        // Paired with the RemoveCallback in OnNetworkBehaviourExited, so each tracked entry holds
        // exactly one subscription.
        networkBehaviour.onDestroy.AddCallback(OnNetworkBehaviourDestroyed);

        onNetworkBehaviourEntered?.Invoke(networkBehaviour);
    }

    private void OnNetworkBehaviourExited(HawkNetworking.HawkNetworkBehaviour networkBehaviour)
    {
        networkBehaviour.onDestroy.RemoveCallback(OnNetworkBehaviourDestroyed);

        onNetworkBehaviourExited?.Invoke(networkBehaviour);
    }

    private void OnTriggerEnter(UnityEngine.Collider other)
    {
        HawkNetworking.HawkNetworkBehaviour networkBehaviour = null;

        // DynamicObject wins; PlayerVehicle is looked up only when no DynamicObject was found on
        // the collider or its parents and vehicles are allowed.
        if (bAllowedDynamicObjects && networkBehaviour is null)
        {
            networkBehaviour = other.GetComponentElseParent<DynamicObject>();
        }

        if (bAllowedVehicles && networkBehaviour is null)
        {
            networkBehaviour = other.GetComponentElseParent<PlayerVehicle>();
        }

        if (networkBehaviour)
        {
            // Already tracked: only the collider count grows, and no second enter event is raised.
            if (behaviourDict.TryGetValue(networkBehaviour, out int numColliders))
            {
                behaviourDict[networkBehaviour]++;
                return;
            }

            networkBehaviours.Add(networkBehaviour);
            behaviourDict.Add(networkBehaviour, 1);

            OnNetworkBehaviourEnter(networkBehaviour);
            return;
        }
    }

    private void OnTriggerExit(UnityEngine.Collider other)
    {
        HawkNetworking.HawkNetworkBehaviour networkBehaviour = null;

        if (bAllowedDynamicObjects && networkBehaviour is null)
        {
            networkBehaviour = other.GetComponentElseParent<DynamicObject>();
        }

        if (bAllowedVehicles && networkBehaviour is null)
        {
            networkBehaviour = other.GetComponentElseParent<PlayerVehicle>();
        }

        if (!(networkBehaviour is null))
        {
            if (behaviourDict.TryGetValue(networkBehaviour, out int numColliders))
            {
                // Exit fires only when the count drops to zero. The callback runs before removal,
                // so handlers still find the behaviour in GetNetworkBehaviours.
                if (--behaviourDict[networkBehaviour] <= 0)
                {
                    OnNetworkBehaviourExited(networkBehaviour);

                    networkBehaviours.Remove(networkBehaviour);
                    behaviourDict.Remove(networkBehaviour);
                }
            }
        }
    }

    /// <summary>
    /// Destruction counts as an exit whatever the remaining collider count.
    /// </summary>
    private void OnNetworkBehaviourDestroyed(HawkNetworking.HawkNetworkBehaviour networkBehaviour)
    {
        OnNetworkBehaviourExited(networkBehaviour);

        networkBehaviours.Remove(networkBehaviour);
        behaviourDict.Remove(networkBehaviour);
    }

    /// <summary>
    /// Returns the live list, not a copy, so it changes as objects enter and leave, and edits by
    /// callers alter the trigger's own state.
    /// </summary>
    public System.Collections.Generic.List<HawkNetworking.HawkNetworkBehaviour> GetNetworkBehaviours()
    {
        return networkBehaviours;
    }
}
