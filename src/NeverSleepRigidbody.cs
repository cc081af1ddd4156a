/// <summary>
/// Wakes the attached Rigidbody on every physics step, so the physics engine never leaves it
/// asleep.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
[UnityEngine.RequireComponent(typeof(UnityEngine.Rigidbody))]
public class NeverSleepRigidbody : UnityEngine.MonoBehaviour
{
    private UnityEngine.Rigidbody rigidbody;

    private void Awake()
    {
        rigidbody = GetComponent<UnityEngine.Rigidbody>();
    }

    private void FixedUpdate()
    {
        if (rigidbody)
        {
            rigidbody.WakeUp();
        }
    }
}
