/*
 * Indexes GUIDComponent objects by their Guid and lets callers subscribe to a Guid whether or not
 * any component carries it yet. Assign and Unassign keep a list per Guid, dropping the key when
 * its list empties, and then invoke the assigned or unassigned callbacks stored for that Guid. On
 * Awake it registers with ModGUIDComponentManager. Each ModGUIDComponent set up there then gets a
 * GUIDComponent added beside it, and that component's Guid follows the mod component's later
 * changes.
 */
using ModWobblyLife;
using System;
using System.Collections.Generic;
using UnityEngine;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Game, true, "", false, true)]
public class GUIDComponentManager : UnitySingleton<GUIDComponentManager>
{
    private ModGUIDComponentManager modComponentManager;

    private Dictionary<Guid, List<GUIDComponent>> guidComponents = new Dictionary<Guid, List<GUIDComponent>>();
    /// <summary>
    /// Each value is a multicast delegate combining every subscriber for that Guid. A Guid with no
    /// subscribers has no key.
    /// </summary>
    private Dictionary<Guid, Action<GUIDComponent>> onAssignedCallbackDic = new Dictionary<Guid, Action<GUIDComponent>>();
    private Dictionary<Guid, Action<GUIDComponent>> onUnassignedCallbackDic = new Dictionary<Guid, Action<GUIDComponent>>();

    protected override void Awake()
    {
        base.Awake();

		// If the mod manager does not exist at Awake, this stays unset and mod components are not
		// mirrored.
		if (!modComponentManager)
        {
            modComponentManager = ModGUIDComponentManager.Instance;
		}

        if (modComponentManager)
        {
            modComponentManager.AddSetupCallback(OnModGUIDComponentSetup);
        }	
	}

    private void OnDestroy()
    {
        if(modComponentManager)
        {
            modComponentManager.RemoveSetupCallback(OnModGUIDComponentSetup);
        }	
	}

    void OnModGUIDComponentSetup(ModGUIDComponent component)
    {
        var guidComponent = component.gameObject.AddComponent<GUIDComponent>();
        guidComponent.SetGUID(component.GetGUID());
        // The callback captures the added component and skips it once it is destroyed, since the
        // mod component may outlive it.
        component.AddGuidChangedCallback((ModGUIDComponent mod, Guid guid) =>
        {
            if(guidComponent)
            {
                guidComponent.SetGUID(guid);
            }
        });
    }

    public void AddAssignedCallback(Guid guid, Action<GUIDComponent> onAssigned)
    {
        if(onAssignedCallbackDic.TryGetValue(guid, out Action<GUIDComponent> action))
        {
            onAssignedCallbackDic[guid] += onAssigned;
        }
        else
        {
            Action<GUIDComponent> newAction = null;
            newAction += onAssigned;
            onAssignedCallbackDic.Add(guid, newAction);
        }
    }
    public void RemoveAssignedCallback(Guid guid, Action<GUIDComponent> onAssigned)
    {
        if (onAssignedCallbackDic.TryGetValue(guid, out Action<GUIDComponent> action))
        {
            // Removing the last subscriber leaves null, and the key is then dropped so Assign
            // finds no entry.
            action -= onAssigned;

            if (action == null)
            {
                onAssignedCallbackDic.Remove(guid);
            }
            else
            {
                onAssignedCallbackDic[guid] = action;
            }
        }
    }
    public void AddUnassignedCallback(Guid guid, Action<GUIDComponent> onUnassigned)
    {
        if (onUnassignedCallbackDic.TryGetValue(guid, out Action<GUIDComponent> action))
        {
            onUnassignedCallbackDic[guid] += onUnassigned;
        }
        else
        {
            Action<GUIDComponent> newAction = null;
            newAction += onUnassigned;
            onUnassignedCallbackDic.Add(guid, newAction);
        }
    }
    public void RemoveUnassignedCallback(Guid guid, Action<GUIDComponent> onUnassigned)
    {
        if (onUnassignedCallbackDic.TryGetValue(guid, out Action<GUIDComponent> action))
        {
            action -= onUnassigned;

            if (action == null)
            {
                onUnassignedCallbackDic.Remove(guid);
            }
            else
            {
                onUnassignedCallbackDic[guid] = action;
            }
        }
    }

    /// <summary>
    /// The GUID is read at assignment. GUIDComponent.SetGUID unassigns under the old GUID before
    /// changing it, then assigns again.
    /// </summary>
    public void Assign(GUIDComponent guidComponent)
    {
        // Null or destroyed components are ignored through the Unity null check.
        if (!guidComponent)
            return;
        
        Guid guid = guidComponent.GetGUID();
        if (guidComponents.TryGetValue(guid, out List<GUIDComponent> values))
        {
            values.Add(guidComponent);
        }
        else
        {
            guidComponents.Add(guid, new List<GUIDComponent> { guidComponent } );
        }

        // Callbacks run after the component is listed, so a subscriber calling GetGUIDComponents
        // already sees it.
        if (onAssignedCallbackDic.TryGetValue(guid, out Action<GUIDComponent> action) && action != null)
        {
            action(guidComponent);
        }
    }
    public void Unassign(GUIDComponent guidComponent)
    {
        if (!guidComponent)
            return;

        // The Guid must still be the one used at Assign, or the list lookup misses. Unassigned
        // callbacks for the current Guid run either way.
        Guid guid = guidComponent.GetGUID();
        if (guidComponents.TryGetValue(guid, out List<GUIDComponent> values))
        {
            values.Remove(guidComponent);
            if(values.Count == 0)
            {
                guidComponents.Remove(guid);
            }
        }

        if (onUnassignedCallbackDic.TryGetValue(guid, out Action<GUIDComponent> action) && action != null)
        {
            action(guidComponent);
        }
    }

    public List<GUIDComponent> GetGUIDComponents(string guid)
    {
        // Guid.Parse throws FormatException on a malformed string and ArgumentNullException on
        // null.
        return GetGUIDComponents(Guid.Parse(guid));
    }
    public List<GUIDComponent> GetGUIDComponents(Guid guid)
    {
        // Returns the internal list itself, or null when nothing is assigned under the Guid.
        List<GUIDComponent> values = null;
        guidComponents.TryGetValue(guid, out values);
        return values;
    }
    public bool Contains(Guid guid)
    {
        return guidComponents.ContainsKey(guid);
    }
    public void TryGetGUIDComponents(Guid guid, out List<GUIDComponent> values)
    {
        // values is null when the Guid has no entry.
        guidComponents.TryGetValue(guid, out values);
    }

    /// <summary>
    /// Returns the earliest-assigned component still listed, or null.
    /// </summary>
    public GUIDComponent GetFirstGUIDComponent(Guid guid)
    {
        List<GUIDComponent> values = null;
        TryGetGUIDComponents(guid, out values);
        if (values != null && values.Count > 0)
        {
            return values[0];
        }

        return null;
    }
}
