using UnityEngine;

/// <summary>
/// A balloon blown up by a BloonInflator: a grabbable object that floats upwards unless it is held.
/// The peer that owns its physics lifts it.
/// </summary>
public class BloonInflatorBloon : DynamicObject
{
    /// <summary>
    /// Upward acceleration; above gravity's 9.81, so a free balloon rises slowly.
    /// </summary>
    [SerializeField]
    private float liftAcceleration = 11.0f;

    private void FixedUpdate()
    {
        if (networkObject == null || !networkObject.IsOwner())
        {
            return;
        }

        Rigidbody rigidbody = GetRigidbody();
        if (rigidbody && !rigidbody.isKinematic)
        {
            rigidbody.AddForce(Vector3.up * liftAcceleration, ForceMode.Acceleration);
        }
    }
}
