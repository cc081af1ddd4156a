/*
 * Blocks local player characters from spawning while an intro cutscene plays, then allows them
 * once the mission completes. Starting the mission turns the permission off, moves server-side
 * controllers to playerTransform, and starts the cutscene, which completes the mission when it
 * ends. Controllers assigned later get the current permission through onAssignedPlayerController.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WorldMissionWobblyIslandIntro : WorldMission
{
	[SerializeField]
	private AssetReference cutsceneReference;

	[SerializeField]
	private Transform playerTransform;

	/// <summary>
	/// Holds the current spawn permission. It is false from mission start until completion, and
	/// controllers assigned later receive this value.
	/// </summary>
	private bool bAllowCharacterSpawn;

	private Coroutine cutsceneCoroutine;

	protected override void OnEnable()
	{
		base.OnEnable();
		if (UnitySingleton<GameInstance>.Instance)
		{
			UnitySingleton<GameInstance>.Instance.onAssignedPlayerController += OnAssignedPlayerController;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		if (UnitySingleton<GameInstance>.Instance)
		{
			UnitySingleton<GameInstance>.Instance.onAssignedPlayerController -= OnAssignedPlayerController;
		}
	}

	private void OnAssignedPlayerController(PlayerController playerController)
	{
		// Only local controllers get the permission set; remote ones are left alone.
		if (playerController.IsLocal())
		{
			playerController.ClientSetAllowedPlayerCharacter(bAllowCharacterSpawn);
		}
	}

	protected override void OnStartMission()
	{
		base.OnStartMission();
		bAllowCharacterSpawn = false;
		UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(delegate(PlayerController x)
		{
			x.ClientSetAllowedPlayerCharacter(bAllowCharacterSpawn);
			// Only the server places controllers at the intro transform.
			if (x.networkObject.IsServer())
			{
				x.SetPlayerTransform(playerTransform);
			}
		});
		// The guard stops a second cutscene from starting. The field is cleared at the end, so a
		// later start can play it again.
		if (cutsceneCoroutine == null)
		{
			cutsceneCoroutine = StartCoroutine(PlayCutscene_Enumerator());
		}
	}

	private System.Collections.IEnumerator PlayCutscene_Enumerator()
	{
		yield return UnitySingleton<UIMissionCanvas>.Instance.PlayCutscene(cutsceneReference);
		CompleteMission();
		cutsceneCoroutine = null;
	}

	protected override void OnCompleteMission(bool bPreviousCompleted = false)
	{
		base.OnCompleteMission(bPreviousCompleted);
		bAllowCharacterSpawn = true;
		UnitySingleton<GameInstance>.Instance.IterateLocalPlayerControllers(delegate(PlayerController x)
		{
			x.ClientSetAllowedPlayerCharacter(bAllowCharacterSpawn);
		});
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
	}

	public override WorldMissionSaveData GetSaveData()
	{
		// The intro keeps no save data.
		return null;
	}
}
