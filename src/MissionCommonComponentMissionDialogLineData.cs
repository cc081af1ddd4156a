/*
 * Describes the side effects of one dialog line, run when the dialog reaches the line's index.
 * PlayLine applies the pre setters, starts the animation, awaits the camera and optionally waits
 * for the animation. It then shows or hides an object for each player and applies the main setters
 * between two optional delays. All of these setters apply without saving. StartVariableSaving and
 * StopVariableSaving remove or add this line as a stop-saving handle on the missions of its main
 * setters; the mission dialog component calls Stop before the dialog and Start after it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

[Serializable]
public class MissionCommonComponentMissionDialogLineData
{
    [SerializeField] private int dialogIndex;
    [SerializeField] private MissionCommonVarSetter[] preVariableSetters;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private PlayerVisibilityRenderer objectVisibility;
    [SerializeField] private bool bSetVisible;
    [SerializeField] private float delayNextLine;
    [SerializeField] private MissionCommonComponentAnimation componentAnimation;
    /// <summary>
    /// Defaults to true, so a new line waits for its animation unless this is turned off.
    /// </summary>
    [SerializeField] private bool bWaitTillAnimationFinished = true;
    [SerializeField] private MissionCommonVarSetter[] variableSetters;
    [SerializeField] private float delayNextLinePostVariableSet;

    public IEnumerator PlayLine(List<PlayerController> playerControllers)
    {
        if (preVariableSetters != null)
        {
            for (int i = 0; i < preVariableSetters.Length; i++)
                preVariableSetters[i].Apply(false);
        }

        // The animation starts before the camera move, so the two run together; the optional wait
        // below begins only after the camera finishes.
        if (componentAnimation)
            componentAnimation.PlayState();

        if (cameraFocus)
            yield return cameraFocus.SetToCamera(playerControllers);

        if (componentAnimation && bWaitTillAnimationFinished)
            yield return new WaitUntil(() => !componentAnimation.IsAnimationPlaying());

        if (objectVisibility)
        {
            for (int i = 0; i < playerControllers.Count; i++)
            {
                if (bSetVisible)
                    objectVisibility.Show(playerControllers[i]);
                else
                    objectVisibility.Hide(playerControllers[i]);
            }
        }

        // A delay of zero or less skips the wait. For example, delayNextLine 1.5 waits one and a
        // half seconds before the main setters apply.
        if (delayNextLine > 0.0f)
            yield return new WaitForSeconds(delayNextLine);

        if (variableSetters != null)
        {
            for (int i = 0; i < variableSetters.Length; i++)
                variableSetters[i].Apply(false);
        }

        if (delayNextLinePostVariableSet > 0.0f)
            yield return new WaitForSeconds(delayNextLinePostVariableSet);
    }

    public void StartVariableSaving()
    {
        if (variableSetters != null)
        {
            for (int i = 0; i < variableSetters.Length; i++)
                variableSetters[i].RemoveStopSavingVar(this);
        }
    }

    public void StopVariableSaving()
    {
        if (variableSetters != null)
        {
            for (int i = 0; i < variableSetters.Length; i++)
                variableSetters[i].AddStopSavingVar(this);
        }
    }

    public int GetDialogIndex()
    {
        return dialogIndex;
    }
}
