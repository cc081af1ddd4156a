/*
 * Applies one configured change to a mission variable: set it to a constant, increment it,
 * decrement it, or copy another variable's current value. The None type does nothing. The
 * stop-saving helpers forward to the target variable unless the type is None.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

[Serializable]
public class MissionCommonVarSetter
{
    public enum MissionCommonVarSetterType
    {
        None,
        Set,
        Increment,
        Decrement,
        SetToVariable
    }

    [SerializeField] private MissionCommonVar variable;
    [SerializeField] private MissionCommonVarSetterType setterType;
    [SerializeField] private int setValue;
    [SerializeField] private MissionCommonVar setToVariable;

    public void Apply(bool bSave = true)
    {
        switch (setterType)
        {
            case MissionCommonVarSetterType.None:
                break;
            case MissionCommonVarSetterType.Set:
                variable.SetVariable(setValue, bSave);
                break;
            case MissionCommonVarSetterType.Increment:
                variable.IncrementValue(bSave);
                break;
            case MissionCommonVarSetterType.Decrement:
                variable.DecrementValue(bSave);
                break;
            case MissionCommonVarSetterType.SetToVariable:
                // The copied value comes from GetVariable. It is int.MaxValue when the source
                // mission is completed and not found, and 0 when the source GUID does not parse.
                variable.SetVariable(setToVariable.GetVariable(), bSave);
                break;
        }
    }

    public void AddStopSavingVar(object handle)
    {
        // Setters of type None skip this, so their target variable is never looked up.
        if (setterType != MissionCommonVarSetterType.None)
            variable.AddStopSavingVar(handle);
    }

    public void RemoveStopSavingVar(object handle)
    {
        if (setterType != MissionCommonVarSetterType.None)
            variable.RemoveStopSavingVar(handle);
    }

    public bool IsMissionActive()
    {
        return variable.IsMissionActive();
    }
}
