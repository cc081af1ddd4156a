// Stand-in for UnityEngine.Joint, ConfigurableJoint, HingeJoint, FixedJoint and their settings structs (the engine is
// not here): they hold what is set on them; with no physics nothing is driven, limited or broken. As in Unity, a joint
// requires a Rigidbody on its object.
using System;

namespace UnityEngine
{
    [RequireComponent(typeof(Rigidbody))]
    public partial class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 axis { get; set; } = new Vector3(1f, 0f, 0f);
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
    }

    public partial class FixedJoint : Joint
    {
    }

    public partial class HingeJoint : Joint
    {
        public JointSpring spring { get; set; }
        public JointLimits limits { get; set; }
        public JointMotor motor { get; set; }
        public bool useMotor { get; set; }
    }

    public partial class ConfigurableJoint : Joint
    {
        private static readonly JointDrive DefaultDrive = new JointDrive { maximumForce = float.MaxValue };

        public Vector3 secondaryAxis { get; set; } = new Vector3(0f, 1f, 0f);
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive xDrive { get; set; } = DefaultDrive;
        public JointDrive yDrive { get; set; } = DefaultDrive;
        public JointDrive zDrive { get; set; } = DefaultDrive;
        public JointDrive angularXDrive { get; set; } = DefaultDrive;
        public JointDrive angularYZDrive { get; set; } = DefaultDrive;
        public JointDrive slerpDrive { get; set; } = DefaultDrive;
        public RotationDriveMode rotationDriveMode { get; set; }
        public Vector3 targetPosition { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public JointProjectionMode projectionMode { get; set; }
    }

    public partial struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    public partial struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    public partial struct JointLimits
    {
        public float min { get; set; }
        public float max { get; set; }
    }

    public partial struct JointMotor
    {
        public float targetVelocity { get; set; }
        public float force { get; set; }
    }

    public partial struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public partial struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    /// <summary>
    /// Unity's enum also has Limited (1). It is not declared here, so a motion cannot be set to
    /// limited in this stub.
    /// </summary>
    public enum ConfigurableJointMotion
    {
        Locked = 0,
        Free = 2
    }

    public enum RotationDriveMode
    {
        XYAndZ = 0,
        Slerp = 1
    }

    public enum JointProjectionMode
    {
        /// <summary>
        /// Unity's enum also has None (0), which is the default of a new ConfigurableJoint. Here 0
        /// has no name, though projectionMode still starts at 0.
        /// </summary>
        PositionAndRotation = 1
    }
}
