/*
 * Builds the entry for a mission's task list from serialized settings, or returns null when the
 * task should be hidden.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;

[Serializable]
public class WorldMissionCommonTask
{
    [SerializeField] private LocalizedString taskText;
    [SerializeField] private MissionCommonVar[] variables;
    [SerializeField] private bool bTaskHeading;
    [SerializeField] private MissionCommonComponentRequirement taskCompletionRequirement;
    [SerializeField] private MissionCommonComponentRequirement taskVisibleRequirement;

    public WorldMissionTask GetMissionTask()
    {
        // Without a visibility requirement the task is always shown; a null return hides it.
        if (!taskVisibleRequirement || taskVisibleRequirement.IsRequirementsMet())
        {
            object[] variables = null;
            if (this.variables != null)
            {
                variables = new object[this.variables.Length];
                // Current values are boxed in array order and passed along with the text.
                for (int i = 0; i < this.variables.Length; i++)
                    variables[i] = this.variables[i].GetVariable();
            }

            // Without a completion requirement the task is never marked complete.
            bool bTaskComplete = taskCompletionRequirement && taskCompletionRequirement.IsRequirementsMet();
            return new WorldMissionTask(taskText, bTaskHeading, bTaskComplete, variables);
        }

        return null;
    }
}
