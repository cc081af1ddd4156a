/*
 * Moves a rigidbody platform along a looping path, stepped only on the network server inside the
 * physics update.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(StaticObject))]
public class MovingPlatformTest : MonoBehaviour
{
    private Rigidbody rb;
    /// <summary>
    /// Seconds of server-driven motion elapsed, used as the phase of the path.
    /// </summary>
    private float t;

    public bool bRight = true;
    public bool bForward = true;
    public bool bUp = true;

    /// <summary>
    /// Overwritten in Start with the component on this object.
    /// </summary>
    public StaticObject staticObject;

	private void Start()
	{
        rb = GetComponent<Rigidbody>();
        staticObject = GetComponent<StaticObject>();
	}

    void FixedUpdate()
    {
        if (staticObject && staticObject.networkObject != null && staticObject.networkObject.IsServer())
        {
            // The step size below is the derivative of the path, so summing it traces the path
            // itself.
            t += Time.fixedDeltaTime;

            Vector3 pos = rb.position;

            if (bRight)
            {
                // X offset from the start follows 5·sin(t), swinging between -5 and +5 units.
                pos += Vector3.right * Mathf.Cos(t) * Time.fixedDeltaTime * 5f;
            }
            if (bForward)
            {
                // Forward and up offsets follow 5·(1 − cos(t)), going from 0 out to 10 and back
                // over one period of about 6.28 seconds.
                pos += Vector3.forward * Mathf.Sin(t) * Time.fixedDeltaTime * 5f;
            }
            if (bUp)
            {
                pos += Vector3.up * Mathf.Sin(t) * Time.fixedDeltaTime * 5f;
            }

            // MovePosition is used so the platform moves through the physics step.
            rb.MovePosition(pos);
        }
    }
}
