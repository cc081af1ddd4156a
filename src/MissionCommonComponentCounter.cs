/*
 * Shows a counter prompt on the local players' UI when a mission variable changes value. The
 * callback is registered only while the component is enabled. The first notification just marks
 * the component as started. Later notifications that differ from the stored value call
 * PromptCounter with the new value and outof.
 */
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 109
public class MissionCommonComponentCounter : MonoBehaviour
{
    [SerializeField] private MissionCommonVar variable;
    [SerializeField] private GameplayCounterPromptDisplayData counterDisplay;

    [Tooltip("-1 means no counter")]
    [SerializeField] private int outof = -1;

    private int variableValue;
    private bool bVariableSetOnce;

    private void OnEnable()
    {
        variable.AddVariableChangeCallback(OnVariableChanged, false);
    }

    private void OnDisable()
    {
        variable.RemoveVariableChangeCallback(OnVariableChanged);
    }

    private void OnVariableChanged(WorldMissionCommon mission, string variableGUID, int variableValue)
    {
        // Compared against the stored value before it is overwritten below.
        bool bWasChanged = this.variableValue != variableValue;
        
        // First Time Updating, Don't do anything
        if (!bVariableSetOnce)
        {
            // The first notification never shows a prompt.
            bVariableSetOnce = true;
            return;
        }
        
        this.variableValue = variableValue;

        if (bWasChanged)
        {
            // Every local controller that has a UI gets the prompt; outof is passed unchanged,
            // including -1.
            List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
            for (int i = 0; i < playerControllers.Count; i++)
            {
                PlayerController playerController = playerControllers[i];
                if (playerController && playerController.IsLocal())
                {
                    PlayerControllerUI playerControllerUI = playerController.GetPlayerControllerUI();
                    if (playerControllerUI)
                    {
                        playerControllerUI.PromptCounter(counterDisplay, variableValue, outof);
                    }
                }
            }
        }
    }
}
