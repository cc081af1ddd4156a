/*
 * Tests one variable of the given mission data against a constant using the chosen comparison.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

[Serializable]
public class WorldMissionCommonRequirementData
{
    public string variableGUIDStr;
    public int compareValue;
    public CommonMissionCompareRequirement compare;

    public bool IsComplete(WorldMissionCommonData data)
    {
        // The variable is looked up by GUID string in the supplied data rather than through the
        // world mission manager. An unrecognised comparison logs an error and returns false.
        int value = data.GetVariable(variableGUIDStr);
        switch (compare)
        {
            case CommonMissionCompareRequirement.Equal:
                return value == compareValue;
            case CommonMissionCompareRequirement.NotEqual:
                return value != compareValue;
            case CommonMissionCompareRequirement.GreaterThan:
                return value > compareValue;
            case CommonMissionCompareRequirement.GreaterThanEqualTo:
                return value >= compareValue;
            case CommonMissionCompareRequirement.LessThan:
                return value < compareValue;
            case CommonMissionCompareRequirement.LessThanEqualTo:
                return value <= compareValue;
            default:
                Debug.LogError("No compare requirement " + compare);
                return false;
        }
    }
}
