/*
 * A TouchButtonSet forced into toggle mode that cannot be pressed while off, and linked by GUID to
 * a BundleButtonSystem. On the server, NetworkPost finds the system now, or through a callback
 * once it is assigned. A button the system already reports as pressed is switched off. A press
 * that turns the button off reports this button's GUID to the system.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
public class TouchButtonSetBundleSystem : TouchButtonSet
{
    [SerializeField]
    private string bundleButtonSystemGUIDStr;
    private System.Guid bundleButtonSystemGUID;

    private BundleButtonSystem bundleButtonSystem;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Overrides the inspector values before NetworkPost applies the initial state.
        bToggleWhenPressed = true;
        bAllowPlayersToPressWhenOff = false;
    }

    public override void NetworkPost(HawkNetworkObject networkObject)
    {
        base.NetworkPost(networkObject);

        if (networkObject.IsServer())
        {
            // Parsed into the field so OnDestroy unregisters the same GUID.
            if (System.Guid.TryParse(bundleButtonSystemGUIDStr, out bundleButtonSystemGUID))
            {
                var bundleButtonSystemGUIDcomponent = UnitySingleton<GUIDComponentManager>.Instance.GetFirstGUIDComponent(bundleButtonSystemGUID);
                if (bundleButtonSystemGUIDcomponent)
                {
                    OnBundleSystemAssigned(bundleButtonSystemGUIDcomponent);
                }

                // Registered even when found now, so a later assignment also calls back.
                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(bundleButtonSystemGUID, OnBundleSystemAssigned);
            }
        }
    }

    void OnBundleSystemAssigned(GUIDComponent component)
    {
        bundleButtonSystem = component.GetComponent<BundleButtonSystem>();
        if (bundleButtonSystem)
        {
            var guidComponent = GetComponent<GUIDComponent>();
            if (guidComponent)
            {
                // Example: if the system reports this GUID pressed, SetOn(false) shows the button
                // off and disables pressing.
                var bOn = bundleButtonSystem.IsButtonPressed(guidComponent.GetGUID());
                if (bOn)
                {
                    SetOn(!bOn);
                }
            }
        }
    }

    public override void ButtonPressed()
    {
        base.ButtonPressed();

        // Set button to pressed for bundle button system
        if (!IsOn())
        {
            var guidComponent = GetComponent<GUIDComponent>();
            if (guidComponent)
            {
                // Only assigned on the server, so clients skip this.
                if (bundleButtonSystem)
                {
                    bundleButtonSystem.ButtonPressed(guidComponent.GetGUID());
                }
            }
        }
    }

    void OnDestroy()
    {
        if (UnitySingleton<GUIDComponentManager>.InstanceExists)
        {
            UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(bundleButtonSystemGUID, OnBundleSystemAssigned);
        }
    }
}
