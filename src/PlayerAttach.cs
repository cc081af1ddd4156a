/*
 * Joins this rigidbody to other rigidbodies with ConfigurableJoints added at runtime, and turns
 * collision between the player's body and the attached object off or back on. Attach adds a joint
 * and records it in attachedJoints. Unattach and ForceUnattach destroy recorded joints and restore
 * collision. IsAlreadyAttached keeps a second joint from being made to the same body.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PlayerAttach : MonoBehaviour
{
    [SerializeField]
    private AttachJointType attachJointType;

    /// <summary>
    /// Holds one joint per connected body, because Attach checks IsAlreadyAttached before adding a
    /// joint.
    /// </summary>
    private List<Joint> attachedJoints = new List<Joint>();

    public void Attach(Rigidbody attach, bool ignoreCollision = false)
    {
        if (attach && IsAlreadyAttached(attach) == false)
        {
            var newJoint = gameObject.AddComponent<ConfigurableJoint>();
            if (newJoint)
            {
                // Anchors and axes are worked out in world space from where both bodies are when
                // the joint is created.
                newJoint.configuredInWorldSpace = true;
                newJoint.swapBodies = true;
                newJoint.connectedBody = attach;
                newJoint.enableCollision = false;

                // Linear motion is always locked, so the attached body keeps its offset. Only the
                // FixedJoint setting also locks rotation; any other setting leaves angular motion
                // at the joint's defaults.
                newJoint.xMotion = ConfigurableJointMotion.Locked;
                newJoint.yMotion = ConfigurableJointMotion.Locked;
                newJoint.zMotion = ConfigurableJointMotion.Locked;
                if (attachJointType == AttachJointType.FixedJoint)
                {
                    newJoint.angularXMotion = ConfigurableJointMotion.Locked;
                    newJoint.angularYMotion = ConfigurableJointMotion.Locked;
                    newJoint.angularZMotion = ConfigurableJointMotion.Locked;
                }
            }

            attachedJoints.Add(newJoint);

            // ignoreCollision goes straight to Physics.IgnoreCollision, so true stops the player's
            // colliders from hitting the attached object.
            SetPhysicCollisionEnabled(attach, ignoreCollision);
        }
    }

    public void Unattach(Rigidbody attach)
    {
        foreach (var attachedJoint in attachedJoints)
        {
            if (attachedJoint.connectedBody == attach)
            {
                SetPhysicCollisionEnabled(attach, false);
                Destroy(attachedJoint);
                // Removing from the list inside the foreach works only because the loop breaks
                // right after.
                attachedJoints.Remove(attachedJoint);
                break;
            }
        }
    }

    public void ForceUnattach()
    {
        foreach (var attachedJoint in attachedJoints)
        {
            // Collision is restored only while this object is active in the hierarchy; the joints
            // are destroyed and the list is cleared either way.
            if (gameObject.activeInHierarchy)
            {
                SetPhysicCollisionEnabled(attachedJoint.connectedBody, false);
            }
            Destroy(attachedJoint);
        }

        attachedJoints.Clear();
    }

    public bool IsAlreadyAttached(Rigidbody attach)
    {
        foreach (var joint in attachedJoints)
        {
            if (joint.connectedBody == attach)
                return true;
        }

        return false;
    }

    private IEnumerator SetPhysicCollisionEnabledCoroutine(Rigidbody attach, bool ignore)
    {
        yield return new WaitForFixedUpdate();
        SetPhysicCollisionEnabled(attach, ignore);
    }

    private System.Type GetJointType()
    {
        switch (attachJointType)
        {
            case AttachJointType.HingeJoint:
                return typeof(HingeJoint);
            case AttachJointType.FixedJoint:
                return typeof(FixedJoint);
        }

        return null;
    }

    private void SetPhysicCollisionEnabled(Rigidbody attach, bool ignore)
    {
        if (attach)
        {
            // Pairs every non-trigger collider under the attached rigidbody with every non-trigger
            // collider under the parent PlayerBody. For example, 3 and 12 colliders give 36
            // IgnoreCollision calls. A PlayerBody must exist among the parents.
            var localColliders = GetComponentInParent<PlayerBody>().GetComponentsInChildren<Collider>();
            var rigidbodyColliders = attach.GetComponentsInChildren<Collider>();
            foreach(var rigidbodyCollider in rigidbodyColliders)
            {
                if (!rigidbodyCollider.isTrigger)
                {
                    foreach (var localCollider in localColliders)
                    {
                        if (!localCollider.isTrigger)
                        {
                            Physics.IgnoreCollision(rigidbodyCollider, localCollider, ignore);
                        }
                    }
                }
            }
        }
    }
}
