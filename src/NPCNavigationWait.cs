using UnityEngine;

/// <summary>
/// Sits beside a navigation node. An NPC arriving there plays one of the wait poses for its time,
/// turns to this node's rotation, and walks on only once the predicate (if any) is true.
/// </summary>
[DisallowMultipleComponent]
public class NPCNavigationWait : MonoBehaviour
{
    [SerializeField] private NPCNavigationWaitData[] waitData;
    [SerializeField, Tooltip("Turn the NPC to this node's rotation while it waits")]
    private bool bTargetRotation = true;
    [SerializeField, Tooltip("The NPC stays until this is true; none lets it go at once")]
    private PredicateComponent proceedPredicate;

    /// <summary>
    /// A random entry, or null when there are none.
    /// </summary>
    public NPCNavigationWaitData GetRndWaitData()
    {
        if (waitData == null || waitData.Length == 0)
        {
            return null;
        }

        return waitData[Random.Range(0, waitData.Length)];
    }

    public bool CanProceed()
    {
        return !proceedPredicate || proceedPredicate.IsTrue();
    }

    public bool IsTargetRotation()
    {
        return bTargetRotation;
    }
}
