/*
 * Drives the visibility of every IShowGUID component found under the GUID components registered
 * for a list of GUIDs. Awake parses the strings and applies the current state to components that
 * are already registered. It also subscribes to assign and unassign callbacks, so components that
 * arrive later are added and departing ones are dropped; OnDestroy unsubscribes. Visibility is
 * counted by caller handles: it stays on while at least one handle has asked for it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MissionShowGUID : MonoBehaviour
{
    [SerializeField]
    private string[] guidStrs;
    Guid[] guids;
    bool bVisible = false;

    /// <summary>
    /// A scratch list shared by all instances for GetComponentsInChildren. It is cleared before
    /// each use, so its contents are only meaningful inside a single callback.
    /// </summary>
    static List<IShowGUID> Cache = new List<IShowGUID>();
    List<IShowGUID> components = new List<IShowGUID>();
    HashSet<object> visibleHandles = new HashSet<object>();

    void Awake()
    {
        if (guidStrs != null) {
            guids = new Guid[guidStrs.Length];

            for (int i = 0; i < guidStrs.Length; i++) {
                guids[i] = Guid.Parse(guidStrs[i]);

                List<GUIDComponent> guidComponents = UnitySingleton<GUIDComponentManager>.Instance.GetGUIDComponents(guids[i]);
                if (guidComponents != null) {
                    foreach (GUIDComponent guidComp in guidComponents) {
                        OnAssigned(guidComp);
                    }
                }

                UnitySingleton<GUIDComponentManager>.Instance.AddAssignedCallback(guids[i], OnAssigned);
                UnitySingleton<GUIDComponentManager>.Instance.AddUnassignedCallback(guids[i], OnUnassigned);
            }
        }
    }

    void OnAssigned(GUIDComponent component)
    {
        Cache.Clear();

        component.GetComponentsInChildren(Cache);

        for (int i = 0; i < Cache.Count; i++) {
            // A newly assigned component takes the current state at once, so one that arrives
            // after SetVisible(true) still appears.
            Cache[i].SetVisible(bVisible);
            components.Add(Cache[i]);
        }
    }

    void OnUnassigned(GUIDComponent component)
    {
        Cache.Clear();

        component.GetComponentsInChildren(Cache);

        for (int i = 0; i < Cache.Count; i++) {
            components.Remove(Cache[i]);
        }
    }

    /// <summary>
    /// Example: handles A and then B ask for true, and the state turns on at A only. Removing A
    /// keeps it on because B remains, and removing B turns it off. Removing a handle that was never
    /// added does nothing.
    /// </summary>
    public void SetVisible(object handle, bool bVisible)
    {
        if (bVisible) {
            if (visibleHandles.Contains(handle)) {
                return;
            }
            visibleHandles.Add(handle);
            if (this.bVisible == bVisible) {
                return;
            }
        }
        else if (visibleHandles.Remove(handle)) {
            if (visibleHandles.Count > 0) {
                return;
            }
        }
        else {
            return;
        }

        this.bVisible = bVisible;

        for (int i = 0; i < components.Count; i++) {
            if (components[i] != null) {
                components[i].SetVisible(bVisible);
            }
        }
    }

    void OnDestroy()
    {
        if (guids != null && UnitySingleton<GUIDComponentManager>.InstanceExists) {
            for (int i = 0; i < guids.Length; i++) {
                UnitySingleton<GUIDComponentManager>.Instance.RemoveAssignedCallback(guids[i], OnAssigned);
                UnitySingleton<GUIDComponentManager>.Instance.RemoveUnassignedCallback(guids[i], OnUnassigned);
            }
        }
    }

    public Guid[] GetGuids()
    {
        return guids;
    }
}
