/*
 * Switches every RagdollAnimTarget under an upper leg, including the one required on this object,
 * between a strong Drive2000 and a floppy Drive120 drive. Unlike the arm, it sets no drive at
 * Start.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(RagdollPart))]
[RequireComponent(typeof(RagdollAnimTarget))]
public class RagdollUpperLeg : MonoBehaviour
{
    private RagdollAnimTarget[] animTargets;

    private void Awake()
    {
        animTargets = GetComponentsInChildren<RagdollAnimTarget>();
    }

    public void GiveAnimStrength()
    {
        foreach (RagdollAnimTarget element in animTargets)
        {
            element.StartTargeting(RagdollAnimTarget.DriveType.Drive2000);
        }
    }

    public void GiveAnimFloppy()
    {
        foreach (RagdollAnimTarget element in animTargets)
        {
            element.StartTargeting(RagdollAnimTarget.DriveType.Drive120);
        }
    }
}
