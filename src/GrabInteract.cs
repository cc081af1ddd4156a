/*
 * Grab-interaction component that other code can customise through delegates. Grab and release are
 * forwarded to the Action fields. Grabbability comes from isGrabbableFunc when it is set,
 * otherwise from the serialized flag.
 */
using System;
using UnityEngine;

public class GrabInteract : MonoBehaviour, IGrabInteract
{
    [SerializeField]
    protected bool bIsGrabable = true;

    public Action<PlayerCharacter, RagdollHandJoint> onPlayerArmGrab;

    public Action<PlayerCharacter, RagdollHandJoint> onPlayerArmRelease;

    public Func<bool> isGrabbableFunc;

    public virtual bool IsGrabable()
    {
        if (isGrabbableFunc != null)
        {
            return isGrabbableFunc();
        }

        return bIsGrabable;
    }

    public virtual void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onPlayerArmGrab?.Invoke(character, handJoint);
    }

    public virtual void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onPlayerArmRelease?.Invoke(character, handJoint);
    }
}
