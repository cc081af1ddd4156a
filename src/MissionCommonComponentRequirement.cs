/*
 * Answers whether a mission condition holds: an optional time-of-day window, every variable
 * requirement complete, and every listed object active in the hierarchy. Cutscene and delivery
 * components call IsRequirementsMet and register variable-change callbacks through it.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class MissionCommonComponentRequirement : MonoBehaviour {

    [SerializeField]
    private MissionCommonComponentRequirementData[] requirements;

    [SerializeField]
    private bool bUseTimeOfDay;

    [SerializeField, DayNightCycleTime]
    private float fromTime;

    [SerializeField, DayNightCycleTime]
    private float toTime;

    [SerializeField]
    private GameObject[] allMustBeActive;

    public bool IsRequirementsMet()
    {
        // The time window only applies when the flag is on and a DayNightCycle instance exists;
        // without an instance this check passes.
        if (bUseTimeOfDay && DayNightCycle.Instance && !DayNightCycle.Instance.IsBetweenTwoTime(fromTime, toTime))
        {
            return false;
        }

        // Null or empty arrays pass; otherwise the first incomplete requirement or inactive object
        // fails the whole check.
        if (requirements is not null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsComplete())
                {
                    return false;
                }
            }
        }

        if(allMustBeActive is not null)
        {
            for(int i = 0; i < allMustBeActive.Length; i++)
            {
                if (!allMustBeActive[i].activeInHierarchy)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Only the variable requirements register callbacks, on their variable and on each variable
    /// they compare against. Time of day and object activity send no change notification, so they
    /// are only re-checked when some other event triggers a check.
    /// </summary>
    public void SetupVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback)
    {
        if (requirements is not null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].variable.AddVariableChangeCallback(callback, true);
                if (requirements[i].bCompareAgainstVariable)
                    requirements[i].compareVar.AddVariableChangeCallback(callback, true);
                if (requirements[i].bCompare2 && requirements[i].bCompare2AgainstVariable)
                    requirements[i].compare2Var.AddVariableChangeCallback(callback, true);
            }
        }
    }

    /// <summary>
    /// Uses the same flag conditions as the setup method so the same variables are unregistered;
    /// flags changed between the two calls would leave callbacks behind.
    /// </summary>
    public void UnsetupVariableChangeCallback(WorldMissionCommon.OnMissionCommonVariableChanged callback)
    {
        if (requirements is not null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].variable.RemoveVariableChangeCallback(callback);
                if (requirements[i].bCompareAgainstVariable)
                    requirements[i].compareVar.RemoveVariableChangeCallback(callback);
                if (requirements[i].bCompare2 && requirements[i].bCompare2AgainstVariable)
                    requirements[i].compare2Var.RemoveVariableChangeCallback(callback);
            }
        }
    }
}
