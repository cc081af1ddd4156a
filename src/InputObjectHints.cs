/*
 * Stores the input hints one owner object has registered, keyed by action name, so each owner has
 * at most one hint per action. InputHintData is the record for a single hint, and InputObjectHints
 * is the per-owner collection. IsValid casts the owner to UnityEngine.Object, so it reports false
 * once a Unity owner has been destroyed.
 */
using UnityEngine;
using System.Collections.Generic;

public class InputHintData
{
    public object handle;

    public string actionName;
    public string hintText;
    public int orderLayer;

    public bool bOverrideHideOption;

    public InputHintAction onAction;

    public InputHintData(object handle)
    {
        this.handle = handle;
    }
}
public class InputObjectHints
{
    private object handle;
    private Dictionary<string, InputHintData> hints = new Dictionary<string, InputHintData>();

    public InputObjectHints(object handle)
    {
        this.handle = handle;
    }

    public void AddHint(InputHintData hint)
    {
        // Dictionary.Add throws on a duplicate action name, so callers check TryGetHint first.
        hints.Add(hint.actionName, hint);
    }

    public bool RemoveHint(InputHintData hint)
    {
        return RemoveHint(hint.actionName);
    }

    public bool RemoveHint(string actionName)
    {
        return hints.Remove(actionName);
    }

    public bool TryGetHint(string actionName, out InputHintData hint)
    {
        if (hints.TryGetValue(actionName, out hint))
            return true;

        return false;
    }

    public int GetHintCount()
    {
        return hints.Count;
    }

    public bool IsValid()
    {
        return (UnityEngine.Object)handle != null;
    }

    public object GetHandle()
    {
        return handle;
    }
}
