/*
 * On each press of the TouchInteractButton on this object, flips every IWobblySetBool on, or
 * under, the objects registered under wobblySetBoolGUID. It runs on whichever peer raises the
 * press; there is no server check.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(TouchInteractButton))]
public class TouchButtonToggle : MonoBehaviour
{
    [SerializeField]
    private string wobblySetBoolGUID;

    void Start()
    {
        var touchInteractButton = GetComponent<TouchInteractButton>();
        if (touchInteractButton)
        {
            touchInteractButton.onButtonPressed.AddListener(OnButtonPressed);
        }
    }

    void OnButtonPressed()
    {
        if (!UnitySingleton<GUIDComponentManager>.Instance)
        {
            return;
        }

        // An unparsable string does nothing.
        if (System.Guid.TryParse(wobblySetBoolGUID, out System.Guid toggleGuid))
        {
            var components = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(toggleGuid);
            foreach (var component in components)
            {
                // Includes the object itself and all its children, unlike TouchButtonSet, which
                // uses GetComponents.
                var toggles = component.GetComponentsInChildren<IWobblySetBool>();
                foreach (var toggle in toggles)
                {
                    toggle.Toggle();
                }
            }
        }
    }
}
