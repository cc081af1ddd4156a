/// <summary>
/// Chooses between a hinge joint and a fixed joint for an attachment.
/// </summary>
public enum AttachJointType
{
    HingeJoint,
    FixedJoint
}
