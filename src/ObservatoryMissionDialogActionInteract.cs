/*
 * An interactable that picks a dialog from the observatory mission's state and plays it as a
 * cutscene for the player who interacted. GetDialog returns the post-mission dialog once the
 * mission is completed, the boots dialog after correct codes, the codes dialog after the intro,
 * and null otherwise; a null result also makes IsAvaliableToEnter false. playingDialogs records
 * which dialog each player is in. This stops one player from starting a second dialog and lets the
 * index callback move cameras only during the codes dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ObservatoryMissionDialogActionInteract : ActionInteract
{
	[SerializeField]
	private MissionDialogScriptableObject findingCodesDialog = null;
	[SerializeField]
	private MissionDialogScriptableObject findingBootsDialog = null;
	[SerializeField]
	private MissionDialogScriptableObject postMissionDialog = null;

	[SerializeField, WorldMission()]
	private string missionGUIDStr = null;

	[SerializeField]
	private CameraFocusTransition cameraFocus = null;
	[SerializeField]
	private CameraFocusTransition telecopeCameraFocus = null;
	[SerializeField]
	private CameraFocusTransition terminalsCameraFocus = null;

	/// <summary>
	/// An entry is added when a player's cutscene starts and removed when it ends.
	/// </summary>
	Dictionary<PlayerController, MissionDialogScriptableObject> playingDialogs = new Dictionary<PlayerController, MissionDialogScriptableObject>();
	protected override void OnInteract(PlayerController playerController)
	{
		MissionDialogScriptableObject dialogToPlay = GetDialog();
		if (dialogToPlay && playerController && !playingDialogs.ContainsKey(playerController))
		{
		    StartCoroutine(PlayDialog(dialogToPlay, playerController));
		}
	}

	private IEnumerator PlayDialog(MissionDialogScriptableObject dialog, PlayerController playerController)
	{
	    List<PlayerController> nearByControllers = new List<PlayerController>();
	    nearByControllers.Add(playerController);
        // Dictionary.Add throws on a duplicate key, which is why OnInteract checks ContainsKey
        // first.
        playingDialogs.Add(playerController, dialog);
		yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, nearByControllers, cameraFocus, dialog, OnPlayedDialogIndex);
		playingDialogs.Remove(playerController);
	}

	protected virtual IEnumerator OnPlayedDialogIndex(int dialogIndex, List<PlayerController> localControllers)
	{
		// Only the first controller is used, which is the interacting player that PlayDialog
		// placed in the list.
		if (localControllers.Count > 0)
		{
			PlayerController playerController = localControllers[0];
			if (playerController && playingDialogs.TryGetValue(playerController, out var dialog) && dialog == findingCodesDialog)
			{
				switch (dialogIndex)
				{
					// During the codes dialog, indices 2 to 5 move the camera to the telescope,
					// back, to the terminals and back again.
					case 2:
						if (telecopeCameraFocus)
						{
							yield return telecopeCameraFocus.SetToCamera(localControllers);
						}
						break;
					case 3:
						if (cameraFocus)
						{
							yield return cameraFocus.SetToCamera(localControllers);
						}
						break;
					case 4:
						if (terminalsCameraFocus)
						{
							yield return terminalsCameraFocus.SetToCamera(localControllers);
						}
						break;
					case 5:
						if (cameraFocus)
						{
							yield return cameraFocus.SetToCamera(localControllers);
						}
						break;
				}
			}
			// Yield one frame after any camera move; an empty list yields nothing.
			yield return null;
		}
	}

	public override bool IsAvaliableToEnter(PlayerController playerController)
	{
		// A null dialog converts to false through Unity's implicit bool, which hides the
		// interaction.
		return base.IsAvaliableToEnter(playerController) && GetDialog();
	}

	public MissionDialogScriptableObject GetDialog()
	{
		// An unparsable GUID falls through to return null, so the interaction stays unavailable.
		if (Guid.TryParse(missionGUIDStr, out Guid missionGUID))
		{
			// Check if the mission is already completed
			if (!UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
			{
				WorldMissionWobblyIslandObservatory observatoryMission = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandObservatory>();

				if (observatoryMission)
				{
					// Correct codes take precedence over the intro, so when both are true the
					// boots dialog is chosen.
					if (observatoryMission.HasDoneCorrectCodes())
					{
						return findingBootsDialog;
					}
					else if (observatoryMission.HasPlayedIntro())
					{
						return findingCodesDialog;
					}
				}
			}
			else
			{
				return postMissionDialog;
			}
		}

		return null;
	}
}
