/*
 * Attaches a wire end to a WireConnector with a ConfigurableJoint and manages the attachment over
 * time. Connect creates the joint with linear motion locked and an auto-configured anchor, and
 * FixedUpdate then eases the connected anchor toward zero. AfterMath blocks grabbing briefly,
 * makes the joint breakable with rotation locked, and finally notifies the connector. When Unity
 * breaks the joint, the connector is told and this end can connect again.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class WireEnd : MonoBehaviour
{
    /// <summary>
    /// Break force applied only after the first half-second.
    /// </summary>
    private const float BreakForce = 2400;

    [SerializeField]
    private Transform connectedAnchor;

    private ConfigurableJoint connectedJoint;
    private WireConnector connectedConnector;

    private void FixedUpdate()
    {
        // Interpolate to 0 the connected anchor, this is so the wire doesnt snap back in place when first grabbed
        if (connectedJoint)
        {
            connectedJoint.autoConfigureConnectedAnchor = false;
            // MoveTowards moves at most fixedDeltaTime units per step, i.e. one unit per second;
            // e.g. an anchor 0.5 units off reaches zero after 0.5 s.
            connectedJoint.connectedAnchor = Vector3.MoveTowards(connectedJoint.connectedAnchor, Vector3.zero, Time.fixedDeltaTime);
        }
    }
    public void Connect(WireConnector connector)
    {
        // A second connection is refused while a connector or a joint is still held.
        if (connectedConnector)
        {
            return;
        }

        if (connectedJoint || !connector)
        {
            return;
        }

        Rigidbody connectorRigidbody = connector.GetComponent<Rigidbody>();
        if (connectorRigidbody)
        {
            connectedConnector = connector;

            // Make this joint
            Quaternion rotation = Quaternion.Inverse(connectorRigidbody.transform.rotation);

            connectedJoint = gameObject.AddComponent<ConfigurableJoint>();
            connectedJoint.SetTargetRotationLocal(rotation, transform.localRotation);
            connectedJoint.connectedBody = connectorRigidbody;

            JointDrive slerpDrive = connectedJoint.slerpDrive;
            // Spring 1000 with damper 10 turns the end toward its target rotation while angular
            // motion is still free.
            slerpDrive.positionSpring = 1000;
            slerpDrive.positionDamper = 10;
            connectedJoint.slerpDrive = slerpDrive;

            // Stop motion
            connectedJoint.rotationDriveMode = RotationDriveMode.Slerp;
            connectedJoint.xMotion = connectedJoint.yMotion = connectedJoint.zMotion = ConfigurableJointMotion.Locked;

            // Interpolate to 0 the connected anchor, this is so the wire doesnt snap back in place when first grabbed
            connectedJoint.autoConfigureConnectedAnchor = true;
            // The anchor is this end's attach point in local space; with auto-configure on, Unity
            // fills in the connected anchor to match the current pose, and FixedUpdate then eases
            // it toward zero.
            connectedJoint.anchor = connectedAnchor.localPosition;

            StartCoroutine(AfterMath());
        }
    }
    private IEnumerator AfterMath()
    {
        // Stop grabbing for a sec
        GrabStat wireGrabStat = GetComponentInParent<GrabStat>();
        if (wireGrabStat)
        {
            wireGrabStat.SetIsGrabbable(false);
        }

        // The joint stays unbreakable for the first 0.5 s.
        yield return new WaitForSeconds(0.5f);

        // Make this joint breakable
        if (connectedJoint)
        {
            connectedJoint.breakForce = BreakForce;

            // Lock rotation
            connectedJoint.angularXMotion = connectedJoint.angularYMotion = connectedJoint.angularZMotion = ConfigurableJointMotion.Locked;
        }

        yield return new WaitForSeconds(1.0f);

        // Allow grabbing
        if (wireGrabStat)
        {
            wireGrabStat.SetIsGrabbable(true);
        }

        // The connector is notified only after the full 1.5 s, and only if the joint has not
        // broken in the meantime.
        if (connectedConnector)
        {
            Wire wire = GetComponentInParent<Wire>();
            if (wire)
            {
                connectedConnector.OnWireConnected(wire, this);
            }
        }
    }
    /// <summary>
    /// Unity calls this when the joint exceeds its break force and then removes the joint, so
    /// clearing connectedConnector leaves Connect free to run again.
    /// </summary>
    private void OnJointBreak(float breakForce)
    {
        // Allow rejoin
        if (connectedConnector)
        {
            Wire thisWire = GetComponentInParent<Wire>();
            if (thisWire)
            {
                connectedConnector.OnWireDisconnected(thisWire, this);
            }
            connectedConnector = null;
        }
    }
    public WireConnector GetConnectedConnector()
    {
        return connectedConnector;
    }
}
