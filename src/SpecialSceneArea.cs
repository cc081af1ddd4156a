/*
 * Loads a list of named scenes through WorldManager when the first player enters this trigger on
 * the server, and unloads them 5 seconds after the last player leaves. Re-entry during that wait
 * cancels the pending unload, so the scenes stay loaded. Destroying the component unloads at once.
 */
using System.Collections;
using UnityEngine;

[DisallowMultipleComponent]
public class SpecialSceneArea : WobblyPlayerCharacterTrigger
{
	[SerializeField]
	private string[] specialScenes;

	private Coroutine delayUnload;

	private bool bAlreadyLoaded;

	protected override void OnDestroy()
	{
		base.OnDestroy();
		Unload();
	}

	protected override void OnServerFirstPlayerEnter(PlayerCharacter playerCharacter)
	{
		base.OnServerFirstPlayerEnter(playerCharacter);
		// Re-entry within the 5 seconds cancels the unload, and the scenes are still loaded, so
		// nothing is reloaded.
		if (delayUnload != null)
		{
			StopCoroutine(delayUnload);
			delayUnload = null;
			return;
		}
		else
		{
			if (bAlreadyLoaded)
			{
				return;
			}
			if (specialScenes != null)
			{
				for (int i = 0; i < specialScenes.Length; i++)
				{
					UnitySingleton<WorldManager>.Instance.LoadSpecialScene(specialScenes[i]);
				}
			}
		}
		// Reached only after the load loop, marking that Unload has work to do.
		bAlreadyLoaded = true;
	}

	protected override void OnServerLastPlayerExit(PlayerCharacter playerCharacter)
	{
		base.OnServerLastPlayerExit(playerCharacter);
		if (delayUnload == null)
		{
			delayUnload = StartCoroutine(DelayUnload());
		}
	}

	private IEnumerator DelayUnload()
	{
		yield return new WaitForSeconds(5f);
		Unload();
	}

	private void Unload()
	{
		if (bAlreadyLoaded)
		{
			// Scene unloads are skipped when no WorldManager instance exists, but the flags below
			// are still reset.
			if (specialScenes != null && UnitySingleton<WorldManager>.InstanceExists)
			{
				for (int i = 0; i < specialScenes.Length; i++)
				{
					UnitySingleton<WorldManager>.Instance.UnloadSpecialScene(specialScenes[i]);
				}
			}
			// Clears the coroutine handle so the next last-player exit can schedule a new delayed
			// unload.
			delayUnload = null;
			bAlreadyLoaded = false;
		}
	}
}
