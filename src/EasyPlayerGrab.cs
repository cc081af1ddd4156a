/*
 * Tells cursor grabbing where to take hold of this object and whether it may, using the override
 * transform when one is set.
 */
using UnityEngine;

/// <summary>
/// Defines grab position for cursor grabbing
/// </summary>
[DisallowMultipleComponent]
public class EasyPlayerGrab : MonoBehaviour, IEasyPlayerGrab
{
    [SerializeField] private bool bEasyGrabEnabled = true;

    [SerializeField] private Transform overrideEasyGrabTransform;

    public Transform GetEasyGrabTransform()
    {
        if (!overrideEasyGrabTransform)
        {
            // With no override, this object's own transform is stored in the field, so later calls
            // skip this check.
            overrideEasyGrabTransform = transform;
        }
        return overrideEasyGrabTransform;
    }

    public bool IsEasyGrabEnabled()
    {
        return bEasyGrabEnabled;
    }
}
