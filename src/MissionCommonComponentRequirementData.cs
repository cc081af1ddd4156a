/*
 * Checks one mission variable against one or two conditions, each comparing it to a constant or to
 * another variable. The second condition narrows the first, so together they can express a range.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

[Serializable]
public class MissionCommonComponentRequirementData
{
    public MissionCommonVar variable;
    [Tooltip("Whether the requirement is met if the mission is completed")]
    public bool bCompleteIfMissionIsCompleted;
    public bool bCompareAgainstVariable;
    public int compareValue;
    public MissionCommonVar compareVar;
    public CommonMissionCompareRequirement compare;

    public bool bCompare2;
    public bool bCompare2AgainstVariable;
    public int compareValue2;
    public MissionCommonVar compare2Var;
    public CommonMissionCompareRequirement compare2;

    public bool IsComplete()
    {
        if (variable.IsMissionActive())
        {
            // Read once and used for both comparisons.
            int value = variable.GetVariable();
            bool bValid = false;
            if (!bCompareAgainstVariable)
                bValid = Compare(value, compareValue, compare);
            else
                bValid = Compare(value, compareVar.GetVariable(), compare);

            // The second condition is evaluated only when the first one passed, and both must
            // hold. For example, value 5 with GreaterThanEqualTo 3 and LessThan 10 gives true,
            // while value 12 fails the second condition.
            if (bCompare2 && bValid)
            {
                if (!bCompare2AgainstVariable)
                    bValid &= Compare(value, compareValue2, compare2);
                else
                    bValid &= Compare(value, compare2Var.GetVariable(), compare2);
            }

            return bValid;
        }
        else
            return variable.IsMissionCompleted() && bCompleteIfMissionIsCompleted;
    }

    private bool Compare(int value, int compareValue, CommonMissionCompareRequirement compare)
    {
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
            // An unrecognised enum value logs an error and fails the requirement.
            default:
                Debug.LogError("No compare requirement " + compare);
                return false;
        }
    }
}
