/*
 * Drives every RagdollAnimTarget under an upper arm toward its animation with a chosen strength,
 * and exposes the hand joint found beneath it. The arm starts floppy at Drive120 in Start.
 * GiveAnimStrength raises it to Drive300, SetStrength applies any drive, and SetTargetAnim starts
 * or stops targeting without naming a drive.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class RagdollUpperArm : MonoBehaviour
{
    private RagdollAnimTarget[] armAnimTargets;
    private RagdollHandJoint handJoint;

    private void Awake()
    {
        // Both lookups happen once in Awake, so targets added under the arm later are not
        // included.
        armAnimTargets = GetComponentsInChildren<RagdollAnimTarget>();
        handJoint = GetComponentInChildren<RagdollHandJoint>();
    }

    private void Start()
    {
        GiveAnimFloppy();
    }

    public void SetStrength(RagdollAnimTarget.DriveType drive)
    {
        foreach (RagdollAnimTarget element in armAnimTargets)
        {
            element.StartTargeting(drive);
        }
    }

    public void GiveAnimStrength()
    {
        foreach (RagdollAnimTarget element in armAnimTargets)
        {
            element.StartTargeting(RagdollAnimTarget.DriveType.Drive300);
        }
    }

    public void GiveAnimFloppy()
    {
        foreach (RagdollAnimTarget element in armAnimTargets)
        {
            element.StartTargeting(RagdollAnimTarget.DriveType.Drive120);
        }
    }

    public void SetTargetAnim(bool bTarget)
    {
        foreach (RagdollAnimTarget element in armAnimTargets)
        {
            if (bTarget)
            {
                element.StartTargeting();
            }
            else
            {
                element.StopTargeting();
            }
        }
    }

    public RagdollHandJoint GetRagdollHandJoint()
    {
        return handJoint;
    }
}
