/*
 * When a player interacts, runs a short cutscene for that player alone that shows one prompt
 * counter and can play a dialog, then puts the player's state back. OnInteract only starts
 * InteractEnumerator. The coroutine first takes control: it starts the cutscene, turns input off,
 * shows and locks the counter, hides the minimap and applies the camera focus. After the optional
 * camera wait and dialog, it undoes each of those steps.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MissionMuseumPromptCounterActionInteract : ActionInteract
{
	protected override void OnInteract(PlayerController playerController)
	{
		base.StartCoroutine(this.InteractEnumerator(playerController));
	}

	private IEnumerator InteractEnumerator(PlayerController playerController)
	{
		if (playerController)
		{
			// A player who is already in a cutscene gets nothing, so two interactions cannot
			// stack.
			if (UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(playerController))
			{
				yield break;
			}
			UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, playerController, false, false);
			PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
			if (playerControllerInputManager)
			{
				// This component is passed as the owner. The same object is passed to
				// EnableGameplayInput, UnlockPromptCounter and StopCutscene below, so each release
				// pairs with its acquire.
				playerControllerInputManager.DisableGameplayInput(this, true);
			}
			PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker)
			{
				playerControllerUnlocker.ShowCounter(this.counterType);
				playerControllerUnlocker.LockPromptCounter(this);
			}
			playerController.SetMinimapVisible(false);
			if (this.cameraFocus)
			{
				playerController.SetOwnerCameraFocus(this.cameraFocus, true);
				// Waits for the focus's own duration before the dialog starts.
				yield return new WaitForSeconds(this.cameraFocus.GetDuration());
			}
		}
		List<PlayerController> controllers = new List<PlayerController>();
		controllers.Add(playerController);
		if (this.missionDialog)
		{
			yield return this.missionDialog.PlayDialogLocally(controllers, null);
		}
		if (playerController)
		{
			playerController.SetOwnerCameraFocusPlayer();
			PlayerControllerInputManager playerControllerInputManager = playerController.GetPlayerControllerInputManager();
			if (playerControllerInputManager)
			{
				playerControllerInputManager.EnableGameplayInput(this);
			}
			PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
			if (playerControllerUnlocker)
			{
				playerControllerUnlocker.UnlockPromptCounter(this);
			}
			playerController.SetMinimapVisible(true);
			UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, playerController);
		}
		yield break;
	}

	[SerializeField]
	private PromptCounterType counterType;

	[SerializeField]
	private MissionDialogScriptableObject missionDialog;

	[SerializeField]
	private CameraFocusTransition cameraFocus;
}
