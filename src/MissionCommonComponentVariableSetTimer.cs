/*
 * Applies a set of variable setters once the start requirements have held for a fixed time. Check
 * starts the Timer coroutine when the requirements are met and stops it when they stop being met.
 * Check runs at enable and on every requirement variable change. The coroutine waits
 * timeInSeconds, checks the requirements again, and applies completedVarSetters only if they still
 * hold.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

public class MissionCommonComponentVariableSetTimer : MonoBehaviour
{
    [SerializeField]
    private MissionCommonComponentRequirement[] startRequirements;

    [SerializeField]
    private MissionCommonVarSetter[] completedVarSetters;

    [SerializeField]
    private float timeInSeconds = 5;

    private Coroutine timerCoroutine;

    private void OnEnable()
    {
        // Check runs before subscribing, so requirements already met at enable start the timer at
        // once.
        Check();

        //  Setup variables
        if (startRequirements != null)
        {
            for (int i = 0; i < startRequirements.Length; i++)
            {
                startRequirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    private void OnDisable()
    {
        timerCoroutine = null;

        if (startRequirements != null)
        {
            for (int i = 0; i < startRequirements.Length; i++)
            {
                startRequirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }


    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }

    void Check()
    {
        if (IsRequirementsMet())
        {
            // A running timer is not restarted, so further changes while requirements stay met do
            // not push back the deadline.
            if (timerCoroutine == null)
            {
                timerCoroutine = StartCoroutine(Timer());
            }
        }
        else
        {
            if (timerCoroutine != null)
            {
                StopCoroutine(timerCoroutine);
                timerCoroutine = null;
            }
        }
    }

    IEnumerator Timer()
    {
        yield return new WaitForSeconds(timeInSeconds);

        // Example: with the default 5 seconds, requirements met at t=0 and still met at t=5 apply
        // the setters then.
        if(IsRequirementsMet())
        {
            //Set variables.
            if (completedVarSetters != null)
            {
                for (int i = 0; i < completedVarSetters.Length; i++)
                {
                    completedVarSetters[i].Apply();
                }
            }
        }

        // Clearing the handle lets the next change with requirements met start a new timer.
        timerCoroutine = null;
    }



    bool IsRequirementsMet()
    {
        if (startRequirements != null)
        {
            for (int i = 0; i < startRequirements.Length; i++)
            {
                if (!startRequirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}
