/*
 * Socket that lets a WireEnd attach when it enters this trigger, and records which wire is
 * attached once that WireEnd reports the connection finished or broken.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(SphereCollider))]
[RequireComponent(typeof(Rigidbody))]
public class WireConnector : MonoBehaviour
{
    private const float BreakForce = 1000;
    private const float PullSpeed = 50;
    private const float SpringStrength = 15000;
    private const float TimeTillMaxStrength = 2.50f;

    [SerializeField]
    private Transform connectWireEnd;

    private Wire connected;
    private ConfigurableJoint wireJoint;

    private void OnTriggerEnter(Collider other)
    {
        // connected is set only after the WireEnd's settle delay, so repeated entries before then
        // still reach Connect, which refuses them.
        if (connected)
        {
            return;
        }

        WireEnd wireEnd = other.GetComponent<WireEnd>();
        if (wireEnd)
        {
            wireEnd.Connect(this);
        }
    }
    public void OnWireConnected(Wire wire, WireEnd wireEnd)
    {
        connected = wire;
    }
    public void OnWireDisconnected(Wire wire, WireEnd wireEnd)
    {
        connected = null;
    }
}
