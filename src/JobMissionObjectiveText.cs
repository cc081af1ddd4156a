/*
 * Shows the configured objectiveText once the base start handler has set up the panel with empty,
 * hidden text.
 */
using UnityEngine;

public class JobMissionObjectiveText : JobMissionObjective
{
    [SerializeField]
    private string objectiveText;

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        SetJobObjective(objectiveText, playerController, true);
    }
}
