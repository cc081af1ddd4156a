/// <summary>
/// Reports each Rigidbody entering and leaving this trigger once, through UnityEvents carrying this
/// component and the body. It does this by counting how many of the body's colliders currently
/// overlap. The dictionary holds the counts, and the list keeps the bodies in entry order for
/// GetRigidbodies.
/// </summary>
[System.Serializable]
public class RigidbodyTriggerUnityEvent : UnityEngine.Events.UnityEvent<RigidbodyTriggerEvent, UnityEngine.Rigidbody>
{
}

public class RigidbodyTriggerEvent : UnityEngine.MonoBehaviour
{
    public RigidbodyTriggerUnityEvent onTriggerEnter;
    public RigidbodyTriggerUnityEvent onTriggerExit;

    private System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, int> rigidbodyDic = new System.Collections.Generic.Dictionary<UnityEngine.Rigidbody, int>();
    private System.Collections.Generic.List<UnityEngine.Rigidbody> rigidbodies = new System.Collections.Generic.List<UnityEngine.Rigidbody>();

    private void OnTriggerEnter(UnityEngine.Collider other)
    {
        // Colliders without an attached Rigidbody, such as static geometry, are ignored.
        UnityEngine.Rigidbody otherRigidbody = other.attachedRigidbody;
        if (otherRigidbody)
        {
            if (rigidbodyDic.TryGetValue(otherRigidbody, out int value))
            {
                rigidbodyDic[otherRigidbody]++;
                return;
            }

            rigidbodyDic.Add(otherRigidbody, 1);
            rigidbodies.Add(otherRigidbody);

            onTriggerEnter?.Invoke(this, otherRigidbody);
        }
    }

    private void OnTriggerExit(UnityEngine.Collider other)
    {
        UnityEngine.Rigidbody otherRigidbody = other.attachedRigidbody;
        if (otherRigidbody)
        {
            if (rigidbodyDic.TryGetValue(otherRigidbody, out int value))
            {
                // Example: a body with two colliders enters and its count reaches 2. The first
                // exit leaves 1 with no event; the second reaches 0, removes the body and raises
                // onTriggerExit.
                if (--rigidbodyDic[otherRigidbody] <= 0)
                {
                    rigidbodyDic.Remove(otherRigidbody);
                    rigidbodies.Remove(otherRigidbody);

                    // Raised after removal, so GetRigidbodies no longer contains the body during
                    // the event.
                    onTriggerExit?.Invoke(this, otherRigidbody);
                }
            }
        }
    }

    public System.Collections.Generic.List<UnityEngine.Rigidbody> GetRigidbodies()
    {
        // Returns the live list, not a copy.
        return rigidbodies;
    }
}
