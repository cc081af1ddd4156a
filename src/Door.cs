/*
 * Keeps a hinged door swinging freely while unlocked and pins it shut while locked, following the
 * BuyableHouseLock on the same object. Start records the door's rotation and local position. Lock
 * snaps back to that rotation, makes the body kinematic and stiffens the hinge spring; Unlock
 * restores the original spring and physics. NetworkStart applies the current lock state, then
 * subscribes to lock changes.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HingeJoint))]
[RequireComponent(typeof(BuyableHouseLock))]
public class Door : HawkNetworking.HawkNetworkSubBehaviour
{
    private HingeJoint hingeJoint;
    /// <summary>
    /// Cached in Start and returned by GetRigidbody; Lock and Unlock look the body up again.
    /// </summary>
    private new Rigidbody rigidbody;

    private JointSpring openDrive;
    private JointSpring lockDrive;
    private Quaternion lockedRotation;

    private Vector3 startLocalPosition;

    private void Start()
    {
        rigidbody = GetComponent<Rigidbody>();
        // The rotation at Start is the rest pose that Lock and OnDisable return the door to.
        lockedRotation = rigidbody.rotation;
        startLocalPosition = transform.localPosition;
        rigidbody.Sleep();
    }

    /// <summary>
    /// Puts the door back in its start pose when disabled, so re-enabling does not resume from a
    /// swung angle.
    /// </summary>
    private void OnDisable()
    {
        if(rigidbody)
        {
            transform.rotation = rigidbody.rotation = lockedRotation;
            transform.localPosition = startLocalPosition;
        }
    }

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        hingeJoint = GetComponent<HingeJoint>();
        if (hingeJoint != null)
        {
            openDrive = hingeJoint.spring;

            // JointSpring is a struct, so lockDrive is an independent copy. Infinite spring with a
            // high damper holds the hinge at its target instead of letting it swing.
            lockDrive = openDrive;
            lockDrive.spring = Mathf.Infinity;
            lockDrive.damper = 1000f;
        }

        BuyableHouseLock houseLock = GetComponent<BuyableHouseLock>();
        if (houseLock)
        {
            if(houseLock.IsLocked())
            {
                Lock();
            }
            else
            {
                Unlock();
            }

            houseLock.onLocked += Lock;
            houseLock.onUnlocked += Unlock;
        }
    }

    public void Unlock()
    {
        if (hingeJoint)
        {
            hingeJoint.spring = openDrive;
        }

        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (rigidbody)
        {
            rigidbody.isKinematic = false;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
        }
    }

    public void Lock()
    {
        if (hingeJoint)
        {
            hingeJoint.spring = lockDrive;
        }

        Rigidbody rigidbody = GetComponent<Rigidbody>();
        if (rigidbody)
        {
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rigidbody.rotation = lockedRotation;
            rigidbody.transform.rotation = lockedRotation;
            rigidbody.isKinematic = true;
        }
    }
    #region Helpers
    public Rigidbody GetRigidbody()
    {
        return rigidbody;
    }
    #endregion
}
