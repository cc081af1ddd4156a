/*
 * Drives the job icon and objective text panel in a local player's UI. On client job start it sets
 * the configured icon, clears and hides the objective text and shows the panel, and on client job
 * finish it hides the panel. Every setter looks the panel up through GetUIObjective and does
 * nothing when any link from player to panel is missing.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JobMissionObjective : JobMissionComponent
{
    [SerializeField]
    private Sprite jobIcon;

    protected override void OnClientJobStarted(PlayerController playerController)
    {
        base.OnClientJobStarted(playerController);

        SetJobIcon(jobIcon, playerController);
        // The text is cleared and hidden here; subclasses such as JobMissionObjectiveText fill it
        // after calling this base method.
        SetJobObjective("", playerController, false);
        ShowUI(playerController);
    }

    protected override void OnClientJobFinished(PlayerController playerController)
    {
        base.OnClientJobFinished(playerController);
        HideUI(playerController);
    }

    public void SetJobIcon(Sprite sprite, PlayerController playerController)
    {
        // A null sprite leaves whatever icon is already shown.
        if(!playerController || !sprite)
        {
            return;
        }

        UIJobComponentJobIconObjective uIJob = GetUIObjective(playerController);
        if (uIJob)
        {
            uIJob.SetJobIcon(sprite);
        }
    }

    public void SetJobObjective(string objective, PlayerController playerController, bool bVisible = true)
    {
        if (!playerController)
        {
            return;
        }

        UIJobComponentJobIconObjective uIJob = GetUIObjective(playerController);
        if(uIJob)
        {
            uIJob.SetTextObjective(objective);
            uIJob.SetTextObjectiveVisible(bVisible);
        }
    }

    public void ShowUI(PlayerController playerController)
    {
        UIJobComponentJobIconObjective uIJob = GetUIObjective(playerController);
        if (uIJob)
        {
            uIJob.Show();
        }
    }

    public void HideUI(PlayerController playerController)
    {
        UIJobComponentJobIconObjective uIJob = GetUIObjective(playerController);
        if (uIJob)
        {
            uIJob.Hide();
        }
    }

    public UIJobComponentJobIconObjective GetUIObjective(PlayerController playerController)
    {
        UIJobComponentCanvas jobComponentCanvas = GetUIJobComponentCanvas(playerController);
        if (jobComponentCanvas)
        {
            UIJobComponentJobIconObjective objective = jobComponentCanvas.GetJobIconObjective();
            if(objective)
            {
                return objective;
            }
        }

        return null;
    }
}
