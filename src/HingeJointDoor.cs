/*
 * Opens and closes a door by pointing its HingeJoint spring at one of the joint's limits, and
 * copies its state onto a replacement network object. bIsOpen holds the requested state; SetIsOpen
 * maps it to limits.min or limits.max depending on bMinIsOpen. When the enclosing
 * WorldDynamicObject is replaced, OnReplacement passes the open state and current rotation to the
 * matching door on the new object.
 */
using UnityEngine;
using HawkNetworking;

[DisallowMultipleComponent]
[RequireComponent(typeof(HingeJoint))]
public class HingeJointDoor : MonoBehaviour
{
    private HingeJoint hingeJoint;
    private bool bIsOpen;

    [SerializeField]
    private bool bMinIsOpen = false;

    private WorldDynamicObject worldDynamicObject;

    private void Awake()
    {
        hingeJoint = GetComponent<HingeJoint>();

        worldDynamicObject = gameObject.GetComponentElseParent<WorldDynamicObject>();
        if(worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    // keep consistency from server to client
    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour networkBehaviour = replacementObject.GetNetworkBehaviour();
        if(networkBehaviour)
        {
            HingeJointDoor replacementDoor = null;

            // try to find hinge joint door with matching path
            Transform replacementDoorTransform = networkBehaviour.transform.Find(gameObject.name);
            if(replacementDoorTransform)
            {
                replacementDoor = replacementDoorTransform.GetComponent<HingeJointDoor>();
            }
            else
            {
                replacementDoor = networkBehaviour.GetComponent<HingeJointDoor>();
            }

            if (replacementDoor)
            {
                replacementDoor.SetIsOpen(bIsOpen);
                replacementDoor.transform.localRotation = transform.localRotation;
            }
        }
    }

    public void SetIsOpen(bool bIsOpen)
    {
        this.bIsOpen = bIsOpen;

        if (hingeJoint)
        {
            JointSpring spring = hingeJoint.spring;
            JointLimits limits = hingeJoint.limits;

            // Only the local parameter is flipped; the field keeps the requested state. Example:
            // with bMinIsOpen false, SetIsOpen(true) flips to false, so the spring targets
            // limits.max.
            if (!bMinIsOpen)
            {
                bIsOpen = !bIsOpen;
            }

            if (bIsOpen)
            {
                spring.targetPosition = limits.min;
            }
            else
            {
                spring.targetPosition = limits.max;
            }

            // JointSpring is a struct, so the modified copy must be assigned back for the joint to
            // change.
            hingeJoint.spring = spring;
        }
    }

    public void Toggle()
    {
        SetIsOpen(!bIsOpen);
    }

    public bool IsDoorOpen()
    {
        return bIsOpen;
    }
}
