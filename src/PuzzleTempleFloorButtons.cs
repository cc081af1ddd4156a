/*
 * Starts the SwingAxe components tied to a list of GUID strings when the sibling TriggerButton
 * fires, and plays a button sound. Axes are tracked as GUIDComponents: those already known to
 * GUIDComponentManager are gathered in Awake, and the assigned and unassigned callbacks registered
 * while the component is enabled keep the list current as axes appear or go away. A newly assigned
 * axe takes on the button's current triggered state at once, and disabling the component removes
 * the callbacks and stops every tracked axe.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(TriggerButton))]
public class PuzzleTempleFloorButtons : MonoBehaviour {
    [SerializeField]
    private string sound = "event:/Objects/Temple/Objects_Floor_Button";

    [SerializeField]
    private string[] swingAxeGUIDs;

    private List<GUIDComponent> swingAxeGUIDComponents = new List<GUIDComponent>();
    private TriggerButton triggerButton;

    private void Awake() {
        triggerButton = GetComponent<TriggerButton>();

        if (triggerButton) {
            triggerButton.onTriggerButton.AddListener(OnButtonTrigger);
        }

        // Grab Existing GUIDs so references aren't lost when Destoryed / Created.
        foreach (string guid in swingAxeGUIDs) {
            // Guid.Parse throws a FormatException for a malformed string, so every entry in
            // swingAxeGUIDs must be a valid GUID.
            UnitySingleton<GUIDComponentManager>.Instance.TryGetGUIDComponents(Guid.Parse(guid), out var guidComponents);
            if (guidComponents != null) {
                foreach (GUIDComponent guidComponent in guidComponents) {
                    OnAxeGUIDAssigned(guidComponent);
                }
            }
        }
    }

    private void OnEnable() {
        if(swingAxeGUIDs != null)
            foreach (string guid in swingAxeGUIDs) {
                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(Guid.Parse(guid), OnAxeGUIDAssigned);
                UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(Guid.Parse(guid), OnAxeGUIDUnassigned);
            }
    }

    private void OnDisable() {
        // Callbacks are only removed while the manager singleton still exists; the axes are
        // stopped either way.
        if (UnitySingleton<GUIDComponentManager>.InstanceExists) {
            if(swingAxeGUIDs != null)
                foreach (string guid in swingAxeGUIDs)
                {
                    UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(Guid.Parse(guid), OnAxeGUIDAssigned);
                    UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(Guid.Parse(guid), OnAxeGUIDUnassigned);
                }
        }

        SetAxesSwinging(false);
    }

    private void OnAxeGUIDAssigned(GUIDComponent guid) {
        swingAxeGUIDComponents.Add(guid);

        if (triggerButton) {
            // A late-arriving axe matches the button: it swings only if the button has already
            // been triggered.
            SetAxesSwinging(triggerButton.IsTriggered());   
        }
    }

    private void OnAxeGUIDUnassigned(GUIDComponent guid) {
        swingAxeGUIDComponents.Remove(guid);
    }

    /// <summary>
    /// Entries whose GUIDComponent has been destroyed, or that carry no SwingAxe, are skipped.
    /// </summary>
    private void SetAxesSwinging(bool bSwinging) {
        foreach (var guidComponent in swingAxeGUIDComponents) {
            if (guidComponent) {
                var swingAxe = guidComponent.GetComponent<SwingAxe>();
                if (swingAxe) {
                    swingAxe.SetSwinging(bSwinging);
                }   
            }
        }
    }
    /// <summary>
    /// This handler only starts the axes; the axes are stopped in OnDisable.
    /// </summary>
    private void OnButtonTrigger() {
        SetAxesSwinging(true);
        RuntimeManager.PlayOneShot(sound, transform.position);
    }
}
