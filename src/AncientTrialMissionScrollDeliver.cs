/*
 * Handles scroll delivery when the first local player enters the deliver trigger. It looks up the
 * first active ancient trials mission and, unless that mission's final delivery scene has already
 * played, picks a cutscene by how many scrolls are still undelivered. A delivery cutscene shows
 * the scroll table camera, marks each listed scroll delivered and plays a dialog. It then calls
 * CheckScrolls again, so the final cutscene follows once none remain. The final cutscene focuses
 * the guy camera, plays the last dialog and records on the mission that it has played.
 */
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AncientTrialMissionScrollDeliver : HawkNetworkSubBehaviour
{
	[SerializeField]
	private WobblyPlayerCharacterTrigger deliverTrigger;

	[SerializeField]
	private PlayerControllersRadius controllersRadius;

	[SerializeField]
	private MissionDialogScriptableObject[] foundScrollDialog;

	[SerializeField]
	private MissionDialogScriptableObject foundMultipleScrollsDialog;

	[SerializeField]
	private MissionDialogScriptableObject lastScrollHandedDialog;

	[SerializeField]
	private CameraFocusTransition scrollTableCamera;

	[SerializeField]
	private CameraFocusTransition guyCamera;

	private Coroutine deliveredAllScrollsCoroutine;

	public override void NetworkStart(HawkNetworkObject networkObject)
	{
		base.NetworkStart(networkObject);
		if (deliverTrigger)
		{
			deliverTrigger.onFirstLocalPlayerEnter += OnFirstLocalPlayerEnteredDeliverTrigger;
		}
	}

	private void OnFirstLocalPlayerEnteredDeliverTrigger(PlayerCharacter playerCharacter)
	{
		CheckScrolls();
	}

	private void CheckScrolls()
	{
		WorldMissionWobblyIslandAncientTrials firstActiveMissionByType = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
		if (firstActiveMissionByType && !firstActiveMissionByType.HasPlayedAllScrollsDelivered())
		{
			AncientTrialsScrollChestType[] allUndeliveriedScrolls = firstActiveMissionByType.GetAllUndeliveriedScrolls();
			switch (allUndeliveriedScrolls.Length)
			{
			case 0:
				// With nothing left undelivered, the final cutscene starts only once the mission
				// reports all scrolls delivered. The stored coroutine keeps a second trigger entry
				// from starting it twice.
				if (firstActiveMissionByType.HasDeliveredAllScrolls() && deliveredAllScrollsCoroutine == null)
				{
					deliveredAllScrollsCoroutine = StartCoroutine(LastScrollCutscene());
				}
				break;
			case 1:
				// One scroll uses a random dialog. Random.Range with int bounds excludes the upper
				// bound, so three dialogs give index 0, 1 or 2. An empty array skips the cutscene
				// and leaves the scroll undelivered.
				if (foundScrollDialog.Length != 0)
				{
					MissionDialogScriptableObject missionDialog = foundScrollDialog[Random.Range(0, foundScrollDialog.Length)];
					StartCoroutine(DeliverScrollsCutscene(allUndeliveriedScrolls, firstActiveMissionByType, missionDialog));
				}
				break;
			default:
				// Two or more scrolls are delivered together under the multiple scrolls dialog.
				StartCoroutine(DeliverScrollsCutscene(allUndeliveriedScrolls, firstActiveMissionByType, foundMultipleScrollsDialog));
				break;
			}
		}
	}

	private IEnumerator LastScrollCutscene()
	{
		if (deliverTrigger && controllersRadius)
		{
			List<PlayerController> nearbyControllers = controllersRadius.GetPlayerControllers(true);
			UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearbyControllers);
			// With no nearby controllers, the cutscene starts and ends at once without marking the
			// final scene as played, so a later entry can start it again.
			if (nearbyControllers.Count > 0)
			{
				if (guyCamera)
				{
					yield return guyCamera.SetToCamera(nearbyControllers, bSnap: true);
				}
				if (lastScrollHandedDialog)
				{
					yield return lastScrollHandedDialog.PlayDialogLocally(nearbyControllers, OnLastScrollDialogIndexPlayed);
				}
				WorldMissionWobblyIslandAncientTrials firstActiveMissionByType = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandAncientTrials>();
				if (firstActiveMissionByType)
				{
					firstActiveMissionByType.PlayedAllScrollsDelivered();
				}
			}
			UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearbyControllers);
		}
		// Cleared on every path so that CheckScrolls can start the final cutscene again.
		deliveredAllScrollsCoroutine = null;
	}

	private IEnumerator OnLastScrollDialogIndexPlayed(int dialogIndex, List<PlayerController> controllers)
	{
		yield return null;
	}

	private IEnumerator DeliverScrollsCutscene(AncientTrialsScrollChestType[] undeliveriedScrolls, WorldMissionWobblyIslandAncientTrials mission, MissionDialogScriptableObject missionDialog)
	{
		if (!deliverTrigger || !controllersRadius)
		{
			yield break;
		}
		List<PlayerController> nearbyControllers = controllersRadius.GetPlayerControllers(true);
		UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, nearbyControllers);
		if (scrollTableCamera)
		{
			yield return scrollTableCamera.SetToCamera(nearbyControllers, bSnap: true);
		}
		if (mission)
		{
			for (int i = 0; i < undeliveriedScrolls.Length; i++)
			{
				// Scrolls are marked delivered while the table camera is shown, before the dialog
				// plays.
				mission.SetScrollDelivered(undeliveriedScrolls[i], bDelivered: true);
			}
		}
		if (missionDialog)
		{
			yield return missionDialog.PlayDialogLocally(nearbyControllers);
		}
		UnitySingleton<WorldMissionManager>.Instance.EndCutscene(this, nearbyControllers);
		// Checking again after the cutscene lets the final cutscene follow once nothing remains
		// undelivered.
		CheckScrolls();
	}
}
