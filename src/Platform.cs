/// <summary>
/// Measures the platform rigidbody's velocity from its position change on each physics step, and
/// passes the platform to every DynamicObject touching it so each can apply platform physics.
/// DynamicObjects are counted per colliding collider through collision enter and exit. Other code
/// can keep the loop alive with AddOnObject and RemoveOnObject handles. CheckServerCoroutine runs
/// the measuring coroutine only while at least one object or handle is tracked and the GameObject
/// is active, and stops it otherwise.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
public class Platform : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField]
    private bool bUsePlatformPhysics = true;

    protected UnityEngine.Rigidbody rigidbody;

    private UnityEngine.Vector3 previousPosition;
    /// <summary>
    /// Velocity in units per second. It keeps its last value after the coroutine stops.
    /// </summary>
    private UnityEngine.Vector3 velocity;

    private System.Collections.Generic.Dictionary<DynamicObject, int> dynamicObjects_Dic = new System.Collections.Generic.Dictionary<DynamicObject, int>();
    private System.Collections.Generic.List<DynamicObject> dynamicObjects = new System.Collections.Generic.List<DynamicObject>();

    /// <summary>
    /// Handles use the HashSet's default equality, so adding the same handle twice counts once and
    /// a single RemoveOnObject releases it.
    /// </summary>
    private System.Collections.Generic.HashSet<object> onHandles = new System.Collections.Generic.HashSet<object>();

    private UnityEngine.Coroutine serverHandleCoroutine;

    protected virtual void Awake()
    {
        rigidbody = GetComponent<UnityEngine.Rigidbody>();
        previousPosition = rigidbody.position;
    }

    protected virtual void Reset()
    {
        if (!GetComponent<UnityEngine.Rigidbody>())
        {
            gameObject.AddComponent<UnityEngine.Rigidbody>();
        }
    }

    /// <summary>
    /// Coroutines keep running when only the component is disabled, so the loop is stopped and
    /// the handle cleared; OnEnable lets CheckServerCoroutine start a new one.
    /// </summary>
    private void OnDisable()
    {
        if (serverHandleCoroutine != null)
        {
            StopCoroutine(serverHandleCoroutine);
        }
        serverHandleCoroutine = null;
    }

    private void OnEnable()
    {
        CheckServerCoroutine();
    }

    private System.Collections.IEnumerator ServerHandleSimulatePlatformPhysics()
    {
        UnityEngine.WaitForFixedUpdate waitForFixedUpdate = new UnityEngine.WaitForFixedUpdate();

        // Re-seeded at each coroutine start, so the first velocity ignores movement made while the
        // loop was stopped.
        previousPosition = rigidbody.position;

        while (true)
        {
            // Resumes after the physics step, so the position read below already includes this
            // step's movement.
            yield return waitForFixedUpdate;

            // Determine the velocity
            float lastFixedDelta = UnityEngine.Time.fixedDeltaTime;
            UnityEngine.Vector3 position = rigidbody.position;

            // Example: a move of 0.1 along x with fixedDeltaTime 0.02 gives velocity.x = 5 units
            // per second.
            velocity = position - previousPosition;
            velocity.x = velocity.x / lastFixedDelta;
            velocity.y = velocity.y / lastFixedDelta;
            velocity.z = velocity.z / lastFixedDelta;

            previousPosition = position;

            for (int i = 0; i < dynamicObjects.Count; i++)
            {
                DynamicObject dynamicObject = dynamicObjects[i];

                // A destroyed object may still be listed, because no collision exit removes it;
                // such entries are skipped.
                if (dynamicObject)
                {
                    dynamicObject.SimulatePlatformPhysics(this);
                }
            }
        }
    }

    private void CheckServerCoroutine()
    {
        if (dynamicObjects.Count > 0 || onHandles.Count > 0)
        {
            // A coroutine cannot start on an inactive GameObject, and the null check prevents a
            // second loop running alongside the first.
            if (serverHandleCoroutine == null && gameObject.activeInHierarchy)
            {
                serverHandleCoroutine = StartCoroutine(ServerHandleSimulatePlatformPhysics());
            }
        }
        else if (serverHandleCoroutine != null)
        {
            StopCoroutine(serverHandleCoroutine);
            serverHandleCoroutine = null;
        }
    }

    public void AddOnObject(object handle)
    {
        onHandles.Add(handle);

        // Only the change from zero to one handle can require a start; later adds leave the state
        // as it is.
        if (onHandles.Count == 1)
        {
            CheckServerCoroutine();
        }
    }

    public void RemoveOnObject(object handle)
    {
        onHandles.Remove(handle);

        // Dropping to zero handles stops the loop only if no DynamicObjects remain, as
        // CheckServerCoroutine tests both.
        if (onHandles.Count == 0)
        {
            CheckServerCoroutine();
        }
    }

    private void OnCollisionEnter(UnityEngine.Collision collision)
    {
        DynamicObject dynamicObject = collision.gameObject.GetComponentElseParent<DynamicObject>();

        if (dynamicObject)
        {
            // A further collider of an object already tracked only raises its count.
            if (dynamicObjects_Dic.TryGetValue(dynamicObject, out int value))
            {
                dynamicObjects_Dic[dynamicObject]++;
                return;
            }

            dynamicObjects_Dic.Add(dynamicObject, 1);
            dynamicObjects.Add(dynamicObject);

            CheckServerCoroutine();
        }
    }

    private void OnCollisionExit(UnityEngine.Collision collision)
    {
        DynamicObject dynamicObject = collision.gameObject.GetComponentElseParent<DynamicObject>();

        if (dynamicObject && dynamicObjects_Dic.TryGetValue(dynamicObject, out int value))
        {
            if (--dynamicObjects_Dic[dynamicObject] <= 0)
            {
                dynamicObjects_Dic.Remove(dynamicObject);

                dynamicObjects.Remove(dynamicObject);
                // Checked only when the last object leaves; any handles still registered keep the
                // loop running.
                if (dynamicObjects.Count == 0)
                {
                    CheckServerCoroutine();
                }
            }
        }
    }

    public virtual UnityEngine.Vector3 GetVelocity()
    {
        // With platform physics off, callers get zero even though the velocity is still measured.
        if (!bUsePlatformPhysics)
        {
            return UnityEngine.Vector3.zero;
        }

        return velocity;
    }

    public UnityEngine.Rigidbody GetRigidbody()
    {
        return rigidbody;
    }

    public bool IsActive()
    {
        return enabled;
    }

    /// <summary>
    /// Disabling the component runs OnDisable, which stops the coroutine; re-enabling restarts it
    /// only if objects or handles remain.
    /// </summary>
    public void SetActive(bool enabled)
    {
        this.enabled = enabled;
    }

    public bool IsUsingPlatformPhysics()
    {
        return bUsePlatformPhysics;
    }
}
