/*
 * Base for doors whose Set and Toggle come from subclasses, holding a list of collider filters
 * that subclasses consult through IsAllowedToOpen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public abstract class AutomaticDoor : MonoBehaviour, IWobblySetBool
{
    private List<Func<Collider, bool>> isAllowedFunc = new List<Func<Collider, bool>>();

    public abstract void Set(bool bValue);
    public abstract void Toggle();

    public void AddIsAllowedFunc(Func<Collider, bool> func)
    {
        isAllowedFunc.Add(func);
    }

    public void RemoveIsAllowedFunc(Func<Collider, bool> func)
    {
        isAllowedFunc.Remove(func);
    }

    /// <summary>
    /// A collider passes only if every filter accepts it, stopping at the first refusal; with no
    /// filters registered, every collider passes.
    /// </summary>
    protected virtual bool IsAllowedToOpen(Collider collider)
    {
        for (int i = 0; i < isAllowedFunc.Count; i++)
        {
            if (!isAllowedFunc[i].Invoke(collider))
            {
                return false;
            }
        }

        return true;
    }
}
