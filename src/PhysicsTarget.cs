/// <summary>
/// On the server, moves this Rigidbody to the position of a serialized target Rigidbody on every
/// physics step through MovePosition. The component disables itself at network start on other peers
/// or when no target is set.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
[UnityEngine.RequireComponent(typeof(UnityEngine.Rigidbody))]
public class PhysicsTarget : HawkNetworking.HawkNetworkBehaviour
{
    [UnityEngine.SerializeField]
    private UnityEngine.Rigidbody target;

    private UnityEngine.Rigidbody rigidbody;

    protected override void Awake()
    {
        base.Awake();
        rigidbody = GetComponent<UnityEngine.Rigidbody>();
    }

    protected override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (!target || !networkObject.IsServer())
        {
            enabled = false;
        }
    }

    private void FixedUpdate()
    {
        // Skips physics steps that happen before a network object is assigned.
        if (networkObject == null)
        {
            return;
        }

        rigidbody.MovePosition(target.position);
    }
}
