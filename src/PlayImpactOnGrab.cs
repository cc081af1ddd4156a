/*
 * Makes the object grabbable and plays its DynamicObject's general-surface impact one-shot each
 * time a hand grabs it; releasing does nothing.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
public class PlayImpactOnGrab : MonoBehaviour, IGrabInteract
{
    private DynamicObject dynamicObject;

    private void Awake()
    {
        dynamicObject = GetComponent<DynamicObject>();
    }

    public bool IsGrabable()
    {
        return true;
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // The DynamicObject is required on this object, so this check guards only against it
        // having been destroyed.
        if (dynamicObject)
        {
            dynamicObject.PlayImpactOneShot(WobblySurface.General);
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // Do nothing
    }
}
