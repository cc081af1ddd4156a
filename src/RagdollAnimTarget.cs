/*
 * Drives a ragdoll body's ConfigurableJoint to follow the local rotation of an animated target
 * transform. Awake builds JointDrive presets that differ only in spring strength, applies the
 * default one through StartTargeting, and disables the component on non-servers so Update runs
 * only on the server. Update, throttled to about 30 times a second, sets the joint's target
 * rotation relative to the starting pose, or copies the rotation directly when the body is
 * kinematic. StopTargeting applies a zero-spring drive. While any lock object is registered,
 * neither StartTargeting nor StopTargeting changes anything.
 */
using System.Collections.Generic;
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(ConfigurableJoint))]
public class RagdollAnimTarget : MonoBehaviour
{
    /// <summary>
    /// Minimum seconds between joint updates, i.e. 1/30.
    /// </summary>
    private const float UpdateJointInterval = 0.033333335f; // 30Hz

    /// <summary>
    /// StartTargeting(driveType) overwrites this, so it also records the drive last applied.
    /// </summary>
    [SerializeField] private DriveType defaultDrive = DriveType.Drive300;
    [SerializeField] private Transform target;
    /// <summary>
    /// With both flags set, a slerp drive is used; if either is false, the X and YZ drives get the
    /// same settings.
    /// </summary>
    [SerializeField] private bool bX = true;
    [SerializeField] private bool bYZ = true;
    private JointDrive drive0;
    private JointDrive drive120;
    private JointDrive drive300;
    private JointDrive drive500;
    private JointDrive drive1000;
    private JointDrive drive2000;
    private JointDrive drive4000;
    private JointDrive drive8000;
    private JointDrive drive16000;

    private Rigidbody rigidbody;
    private ConfigurableJoint joint;

    /// <summary>
    /// Lock holders. Being a list, duplicates are allowed, and each UnlockTarget removes just one
    /// entry.
    /// </summary>
    private List<object> targetLocks = new List<object>();

    /// <summary>
    /// Inverse of the target's local rotation at Awake. Multiplying by it makes the joint target
    /// identity in the starting pose.
    /// </summary>
    private Quaternion startingRotation;

    private bool bTargeting;
    private float time;

    private HawkNetworkManager networkManager;

    protected virtual void Awake()
    {
        CreateDrives();

        networkManager = HawkNetworkManager.DefaultInstance;

        rigidbody = GetComponent<Rigidbody>();
        joint = gameObject.GetComponent<ConfigurableJoint>();

        if(target)
        {
            startingRotation = Quaternion.Inverse(target.localRotation);
        }

        StartTargeting();

        // Non-server instances stop Update, but the drive applied by StartTargeting above stays in
        // place.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
            this.enabled = false;
    }

    private void CreateDrives()
    {
        // All presets share damper 2 and unlimited force; only positionSpring differs.
        drive0 = new JointDrive();
        drive0.positionSpring = 0;
        drive0.positionDamper = 2.0f;
        drive0.maximumForce = float.MaxValue;

        // JointDrive is a struct, so this copies drive0, and changing the copy leaves drive0 as it
        // is.
        drive120 = drive0;
        drive120.positionSpring = 120;

        drive300 = drive0;
        drive300.positionSpring = 300;

        drive500 = drive0;
        drive500.positionSpring = 500;

        drive1000 = drive0;
        drive1000.positionSpring = 1000;

        drive2000 = drive0;
        drive2000.positionSpring = 2000;

        drive4000 = drive0;
        drive4000.positionSpring = 4000;

        drive8000 = drive0;
        drive8000.positionSpring = 8000;

        drive16000 = drive0;
        drive16000.positionSpring = 16000;
    }

    public void StartTargeting()
    {
        this.StartTargeting(defaultDrive);
    }

    public void StartTargeting(DriveType driveType)
    {
        if (targetLocks.Count > 0)
            return;

        // Skips only a repeat of the same drive while targeting; a different drive type is still
        // applied.
        if (bTargeting && driveType == defaultDrive)
            return;

        bTargeting = true;
        defaultDrive = driveType;

        if (joint)
        {
            SoftJointLimitSpring linearlimitSpring = new SoftJointLimitSpring();
            linearlimitSpring.spring = 0;
            linearlimitSpring.damper = 0;

            SetDrive(GetDrive(driveType));

            joint.linearLimitSpring = linearlimitSpring;
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.targetAngularVelocity = new Vector3();
            joint.configuredInWorldSpace = false;
            joint.swapBodies = true;
        }
    }

    public void StopTargeting()
    {
        if (targetLocks.Count > 0)
            return;

        if (!bTargeting)
            return;

        bTargeting = false;

        if (joint)
        {
            SoftJointLimitSpring linearlimitSpring = new SoftJointLimitSpring();
            linearlimitSpring.spring = 0;
            linearlimitSpring.damper = 0;

            // Spring 0 removes the pull toward the target while damper 2 still resists rotation.
            SetDrive(GetDrive(DriveType.Drive0));

            joint.linearLimitSpring = linearlimitSpring;
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.targetAngularVelocity = new Vector3();
            joint.configuredInWorldSpace = false;
            joint.swapBodies = true;
        }
    }

    protected virtual void Update()
    {
        float currentTime = Time.time;

        // Example: at 60 fps, frames are about 16.7 ms apart, so the joint is updated every second
        // frame.
        if(currentTime - time >= UpdateJointInterval)
        {
            time = currentTime;

            // A dynamic body is driven through the joint; a kinematic body has its rotation set
            // directly.
            if (!rigidbody.isKinematic)
            {
                joint.targetRotation = target.localRotation * startingRotation;
            }
            else
            {
                // Repeats the server check from Awake, since non-server instances are already
                // disabled there.
                if(networkManager.IsServer())
                {
                    transform.localRotation = target.localRotation;
                }
            }
        }
    }

    private void SetDrive(JointDrive jointDrive)
    {
        if (!joint)
            return;

        if (bX && bYZ)
        {
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            joint.slerpDrive = jointDrive;
        }
        else
        {
            joint.rotationDriveMode = RotationDriveMode.XYAndZ;
            joint.angularXDrive = jointDrive;
            joint.angularYZDrive = jointDrive;
        }
    }

    public JointDrive GetDrive(DriveType driveType)
    {
        switch(driveType)
        {
            case DriveType.Drive0: return drive0;
            case DriveType.Drive120: return drive120;
            case DriveType.Drive300: return drive300;
            case DriveType.Drive500: return drive500;
            case DriveType.Drive1000: return drive1000;
            case DriveType.Drive2000: return drive2000;
            case DriveType.Drive4000: return drive4000;
            case DriveType.Drive8000: return drive8000;
            case DriveType.Drive16000: return drive16000;
        }

        // Any value not listed gives a zeroed JointDrive: no spring, no damper and no force.
        return new JointDrive();
    }

    /// <summary>
    /// Each added lock must be removed with UnlockTarget before StartTargeting or StopTargeting
    /// take effect again.
    /// </summary>
    public void LockTarget(object targetLock)
    {
        targetLocks.Add(targetLock);
    }

    public void UnlockTarget(object targetLock)
    {
        targetLocks.Remove(targetLock);
    }

    public enum DriveType
    {
        Drive0, Drive120, Drive300, Drive500, Drive1000, Drive2000, Drive4000, Drive8000, Drive16000
    }
}
