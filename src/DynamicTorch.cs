/*
 * Makes a torch grabbable and, when grabbed, asks its WorldDynamicObject to force a replacement.
 * Releasing it does nothing.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class DynamicTorch : MonoBehaviour, IGrabInteract
{
    private void Start()
    {
        var hawkNetworkBehavior = GetComponent<HawkNetworking.HawkNetworkBehaviour>();
        if (hawkNetworkBehavior)
        {
            // Scene-placed torches and ones with no network object are made kinematic, so physics
            // does not move them.
            if (hawkNetworkBehavior.IsSceneObject() || hawkNetworkBehavior.networkObject == null)
            {
                Rigidbody body = GetComponent<Rigidbody>();
                if (body)
                {
                    body.isKinematic = true;
                }
            }
        }
    }

    #region IGrabInteract Methods

    public bool IsGrabable()
    {
        // Every torch is grabbable, with no state check.
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.ForceReplacement();
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    #endregion IGrabInteract Methods
}
