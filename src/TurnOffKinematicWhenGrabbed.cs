/*
 * Makes this object's rigidbody physics-driven when a player arm grabs it. If there is no
 * Rigidbody, nothing happens. Release does nothing, so the body stays non-kinematic, and grabbing
 * is always allowed.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class TurnOffKinematicWhenGrabbed : MonoBehaviour, IGrabInteract
{
    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        Rigidbody cachedRigidbody = GetComponent<Rigidbody>();
        if (cachedRigidbody)
        {
            cachedRigidbody.isKinematic = false;
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {

    }

    public bool IsGrabable()
    {
        return true;
    }
}
