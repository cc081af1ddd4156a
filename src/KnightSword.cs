/*
 * Keeps the sword grabbable at all times and switches its Rigidbody from kinematic to
 * physics-driven when a player grabs it; release does nothing, so it stays non-kinematic.
 */
using UnityEngine;

[RequireComponent(typeof(GrabStat))]
[DisallowMultipleComponent]
public class KnightSword : MonoBehaviour, IGrabInteract {
	public bool IsGrabable() {
		return true;
	}

	public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint) {
		Rigidbody rigidbody = GetComponent<Rigidbody>();
		if(rigidbody) {
			rigidbody.isKinematic = false;
		}
	}

	public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint) {
	}
}
