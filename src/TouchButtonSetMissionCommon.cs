/*
 * Gates a TouchButtonSet on mission requirements: the button is on and pressable only while every
 * requirement is met. It is rechecked whenever a watched variable changes. Pressing applies each
 * var setter with true. A null or empty requirement array counts as met.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class TouchButtonSetMissionCommon : HawkNetworkSubBehaviour
{
    [SerializeField]
    private TouchButtonSet buttonSet;

    [SerializeField]
    private MissionCommonComponentRequirement[] buttonOnRequirements;

    [SerializeField]
    private MissionCommonVarSetter[] buttonPressedVarSetters;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Starts disabled and silently off before the first Check.
        buttonSet.SetButtonLocallyDisabled(true);
        buttonSet.SetOn(false, false, false);
        buttonSet.onButtonPressed.AddListener(OnButtonPressed);

        Check();
    }

    void OnEnable()
    {
        if (buttonOnRequirements != null)
        {
            for (int i = 0; i < buttonOnRequirements.Length; i++)
            {
                buttonOnRequirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
        // May run before NetworkStart; Check only changes buttonSet locally, and NetworkStart
        // checks again.
        Check();
    }

    void OnDisable()
    {
        if (buttonOnRequirements != null)
        {
            for (int i = 0; i < buttonOnRequirements.Length; i++)
            {
                buttonOnRequirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check();
    }

    void Check()
    {
        var bEnabled = IsRequirementsMet();
        buttonSet.SetButtonLocallyDisabled(!bEnabled);
        // No sound and no RPC; each peer applies its own result.
        buttonSet.SetOn(bEnabled, false, false);
    }

    void OnButtonPressed()
    {
        if (buttonPressedVarSetters != null)
        {
            for (int i = 0; i < buttonPressedVarSetters.Length; i++)
            {
                buttonPressedVarSetters[i].Apply(true);
            }
        }
    }

    bool IsRequirementsMet()
    {
        if (buttonOnRequirements != null)
        {
            for (int i = 0; i < buttonOnRequirements.Length; i++)
            {
                // Example: with three requirements, a failing second one returns false without
                // checking the third.
                if (!buttonOnRequirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }
        return true;
    }
}
