/*
 * Skips the night on the server once every player character is in bed. It listens to each player
 * controller's in-bed change, and every change cancels any pending sleep, then either starts the
 * sleep sequence or wakes everyone. The sequence marks characters as sleeping and waits out the
 * sleep effect plus a short margin. If all are still in bed, it sets the morning, rolls new
 * weather, quits timed jobs, wakes characters and forces interactors to exit.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class WorldManagerSleep : MonoBehaviour
{
	private DayNightCycle dayNightCycle;
	private WeatherSystem weatherSystem;
	private Coroutine sleepProcessCoroutine = null;
	private void Start()
	{
		dayNightCycle = DayNightCycle.Instance;
		weatherSystem = UnitySingleton<WeatherSystem>.Instance;
		// Hooks controllers that already exist, then subscribes for ones assigned later; OnDestroy
		// undoes both in reverse order.
		UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(AssignController);
		UnitySingleton<GameInstance>.Instance.onAssignedPlayerController += AssignController;
		UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController += UnassignController;
	}
	private void OnDestroy()
	{
		UnitySingleton<GameInstance>.Instance.onAssignedPlayerController -= AssignController;
		UnitySingleton<GameInstance>.Instance.onUnassignedPlayerController -= UnassignController;
		UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(UnassignController);
	}
	private void AssignController(PlayerController playerController)
	{
		playerController.onPlayerIsInBedChanged += OnPlayerIsInBedChanged;
	}
	private void UnassignController(PlayerController playerController)
	{
		playerController.onPlayerIsInBedChanged -= OnPlayerIsInBedChanged;
	}
	private void OnPlayerIsInBedChanged(PlayerController playerController, bool bIsSleeping)
	{
		HawkNetworkManager hawkNetworkManager = HawkNetworkManager.DefaultInstance;
		if (hawkNetworkManager.IsServer())
		{
			// Every bed change cancels a pending sequence, so the wait restarts from zero each
			// time someone lies down.
			if (sleepProcessCoroutine != null)
			{
				StopCoroutine(sleepProcessCoroutine);
			}
			if (IsEveryoneInBed())
			{
				sleepProcessCoroutine = StartCoroutine(SleepProcess());
			}
			else
			{
				// Someone is up, so any character already marked as sleeping is woken.
				List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
				for (int i = 0; i < playerControllers.Count; i++)
				{
					PlayerCharacter playerCharacter = playerControllers[i].GetPlayerCharacter();
					if (playerCharacter)
					{
						playerCharacter.SetIsSleeping(false);
					}
				}
			}
		}
	}
	private IEnumerator SleepProcess()
	{
		List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
		for (int i = 0; i < playerControllers.Count; i++)
		{
			PlayerCharacter playerCharacter = playerControllers[i].GetPlayerCharacter();
			if (playerCharacter)
			{
				playerCharacter.SetIsSleeping(true);
			}
		}

		// Waits slightly longer than the sleep effect's WaitTime before acting.
		yield return new WaitForSeconds(UIPlayerBasedEffectsSleep.WaitTime + 0.3f);

		// Checked again because players may have left bed or the player list may have changed
		// during the wait.
		if (IsEveryoneInBed())
		{
			if (dayNightCycle)
			{
				dayNightCycle.SetMorning();
			}

			if (weatherSystem)
			{
				weatherSystem.NextRndWeatherType();
			}

			// Fetched again so controllers that joined during the wait are included.
			playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
			for (int i = 0; i < playerControllers.Count; i++)
			{
				PlayerControllerEmployment playerControllerEmployment = playerControllers[i].GetPlayerControllerEmployment();
				if (playerControllerEmployment)
				{
					JobMission activeJob = playerControllerEmployment.GetActiveJob();
					// Only jobs with a JobMissionTimer are quit.
					if (activeJob && activeJob.GetComponent<JobMissionTimer>())
					{
						activeJob.QuitJob(playerControllers[i]);
					}
				}

				PlayerCharacter playerCharacter = playerControllers[i].GetPlayerCharacter();
				if (playerCharacter)
				{
					playerCharacter.SetIsSleeping(false);
				}

				PlayerControllerInteractor playerControllerInteractor = playerControllers[i].GetPlayerControllerInteractor();
				if (playerControllerInteractor)
				{
					playerControllerInteractor.ForceRequestExit();
				}
			}
		}
	}

	private bool IsEveryoneInBed()
	{
		List<PlayerController> playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
		for (int i = 0; i < playerControllers.Count; i++)
		{
			PlayerCharacter playerCharacter = playerControllers[i].GetPlayerCharacter();
			// Controllers without a character are ignored, so if no controller has one this
			// returns true.
			if (playerCharacter)
			{
				if (!playerCharacter.IsInBed())
				{
					return false;
				}
			}
		}
		return true;
	}
}
