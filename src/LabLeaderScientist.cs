/*
 * Gives the leader scientist an interaction that plays one of two dialogs to the interacting local
 * player, chosen from the find-scientists mission state. IsAvaliableToEnter uses HasDialog, which
 * repeats OnInteract's checks, so interaction is offered only when a dialog would be picked. A
 * per-controller coroutine map stops one player from starting a second dialog while theirs plays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LabLeaderScientist : ActionInteract
{
    #region Variables
    [SerializeField] private MissionDialogScriptableObject alreadySpokenDialog;
    [SerializeField] private MissionDialogScriptableObject foundAllDialog;
    [SerializeField, WorldMission] private string findScientistMissionGuidStr;

    /// <summary>
    /// Holds the running dialog for each controller; an entry is removed when that dialog ends.
    /// </summary>
    Dictionary<PlayerController, Coroutine> coroutines = new Dictionary<PlayerController, Coroutine>();
    #endregion

    protected override void OnInteract(PlayerController playerController)
    {
        if (coroutines.ContainsKey(playerController))
            return;

        MissionDialogScriptableObject dialog = null;
        // A completed mission takes priority: foundAllDialog is chosen first, and
        // alreadySpokenDialog only once the leader's first talk has happened.
        if (Guid.TryParse(findScientistMissionGuidStr, out Guid guid))
        {
            if (WorldMissionManager.Instance.IsMissionCompleted(guid))
            {
                dialog = foundAllDialog;
            }
            else
            {
                if (WorldMissionManager.Instance.GetActiveMission(guid) is WorldMissionWobblyIslandFindScientists mission)
                {
                    if (mission && mission.HasLeaderInitial())
                    {
                        dialog = alreadySpokenDialog;
                    }
                }
            }
        }

        // When no case matches, or the chosen asset is unset, nothing starts and nothing is
        // recorded.
        if (dialog != null)
            coroutines.Add(playerController, StartCoroutine(Play(dialog, playerController)));
    }

    private bool HasDialog()
    {
        if (Guid.TryParse(findScientistMissionGuidStr, out Guid guid))
        {
            if (WorldMissionManager.Instance.IsMissionCompleted(guid))
            {
                return true;
            }
            else
            {
                if (WorldMissionManager.Instance.GetActiveMission(guid) is WorldMissionWobblyIslandFindScientists mission)
                {
                    if (mission && mission.HasLeaderInitial())
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    private IEnumerator Play(MissionDialogScriptableObject dialog, PlayerController playerController)
    {
        // Plays only to the interacting controller.
        yield return dialog.PlayDialogLocally(new List<PlayerController>() { playerController });

        coroutines.Remove(playerController);
    }

    public override bool IsAvaliableToEnter(PlayerController playerController)
    {
        return base.IsAvaliableToEnter(playerController) && HasDialog();
    }
}
