/// <summary>
/// On the server, keeps a rigidbody upright by applying torque about its local z and x axes in
/// proportion to how far its local roll and pitch are from zero. It can first move the centre of
/// mass to a marker transform.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
[UnityEngine.RequireComponent(typeof(UnityEngine.Rigidbody))]
public class PhysicsUpRightSpring : UnityEngine.MonoBehaviour
{
    [UnityEngine.SerializeField]
    private UnityEngine.Transform centerOfMass;
    [UnityEngine.SerializeField]
    private float force = 2.0f;

    private UnityEngine.Rigidbody rigidbody;

    private void Start()
    {
        rigidbody = GetComponent<UnityEngine.Rigidbody>();

        if (centerOfMass)
        {
            rigidbody.centerOfMass = centerOfMass.localPosition;
        }

        // Disabled unless the network manager reports server, so FixedUpdate only adds torque
        // there.
        enabled = HawkNetworking.HawkNetworkManager.DefaultInstance.IsServer();
    }

    private void FixedUpdate()
    {
        UnityEngine.Vector3 localEulerAngles = transform.localEulerAngles;
        // DeltaAngle maps the euler angle into -180..180. For example, z of 350 gives 10, so the
        // torque pushes 10 degrees back toward 0 instead of the long way round.
        float currentAngle = UnityEngine.Mathf.DeltaAngle(localEulerAngles.z, 0.0f);

        // Deviations under 0.1 degrees are ignored; the torque scales linearly with the angle
        // times force.
        if (UnityEngine.Mathf.Abs(currentAngle) >= 0.1f)
        {
            rigidbody.AddRelativeTorque(UnityEngine.Vector3.forward * currentAngle * force, UnityEngine.ForceMode.Acceleration);
        }

        currentAngle = UnityEngine.Mathf.DeltaAngle(localEulerAngles.x, 0.0f);
        if (UnityEngine.Mathf.Abs(currentAngle) >= 0.1f)
        {
            rigidbody.AddRelativeTorque(UnityEngine.Vector3.right * currentAngle * force, UnityEngine.ForceMode.Acceleration);
        }
    }
}
