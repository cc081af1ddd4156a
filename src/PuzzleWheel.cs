/*
 * Makes a wheel copy a rotator's rotation, offset by the wheel's own starting rotation, once after
 * each change the rotator reports. The rotator is found by GUID at Start or through a later
 * assignment callback. The component enables itself when assigned or notified and disables itself
 * after one tick. On the server the rotation is applied through physics in FixedUpdate; on clients
 * it is written to the transform in Update.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleWheel : MonoBehaviour
{
    [SerializeField]
    private string wheelRotatorGuidStr;

    private PuzzleWheelRotator rotator;
    private Rigidbody rigidbody;
    private Quaternion startRotation;
    private Guid wheelRotatorGuid;

    private void Start()
    {
        rigidbody = GetComponent<Rigidbody>();
        startRotation = transform.rotation;
        Guid.TryParse(wheelRotatorGuidStr, out wheelRotatorGuid);

        if (UnitySingleton<GUIDComponentManager>.Instance)
        {
            GUIDComponent guidComponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(wheelRotatorGuid);
            if (guidComponent)
            {
                OnAssigned(guidComponent);
            }

            UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(wheelRotatorGuid, new Action<GUIDComponent>(OnAssigned));
        }
    }

    private void OnDestroy()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(wheelRotatorGuid, new Action<GUIDComponent>(OnAssigned));
        }

        if (rotator)
        {
            rotator.onUpdatedRotation -= OnUpdatedRotation;
        }
    }

    private void OnAssigned(GUIDComponent component)
    {
        // The callback can arrive after this object is destroyed, when the Unity null check on
        // this is false.
        if (this)
        {
            rotator = component.GetComponent<PuzzleWheelRotator>();

            if (rotator)
            {
                rotator.onUpdatedRotation += OnUpdatedRotation;
            }

            enabled = true;
        }
    }

    private void OnUpdatedRotation()
    {
        enabled = true;
    }

    private void FixedUpdate()
    {
        // On the server, Update returns before disabling, so FixedUpdate is the one that applies
        // the rotation and switches the component off.
        if (HawkNetworkManager.DefaultInstance.IsServer() == false) return;

        if (rotator)
        {
            Rigidbody rotatorBody = rotator.GetRigidbody();
            if (rotatorBody && rigidbody)
            {
                // Applies the rotator's rotation on top of the wheel's start rotation, in the
                // wheel's local frame.
                rigidbody.MoveRotation(startRotation * rotatorBody.rotation);                
            }
        }

        enabled = false;
    }

    private void Update()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer() == true) return;

        if (rotator)
        {
            Rigidbody rotatorBody = rotator.GetRigidbody();
            if (rotatorBody && rigidbody)
            {
                rigidbody.transform.rotation = startRotation * rotatorBody.transform.rotation;
            }
        }

        enabled = false;
    }
}
