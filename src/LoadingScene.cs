/*
 * Drives start-up from the loading scene into the main menu scene. Start raises background loading
 * priority, runs a graphics-data fixup on Android only, then starts one coroutine in which each
 * stage waits for the one before. The coroutine waits for the splash screen, the loading audio
 * banks, the BWFManager instance, the full audio load and the persistent content, in that order.
 * Only then does it let the main menu scene activate.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

[DisallowMultipleComponent]
public class LoadingScene : MonoBehaviour
{
	private const string MainMenuScene = "MainMenu";

	/// <summary>
	/// Cached so every yield reuses one instance instead of allocating a new wait each time; each
	/// use adds a tenth of a second before the next IsLoading poll.
	/// </summary>
	private WaitForSeconds fmodDelay = new WaitForSeconds(0.1f);

	private void Start()
	{
		// High priority lets Unity spend more time per frame on the asynchronous loads started
		// below, at the cost of frame rate while loading.
		Application.backgroundLoadingPriority = ThreadPriority.High;

		if (Application.platform == RuntimePlatform.Android)
		{
			SaveGraphicsData fixupGraphics = new SaveGraphicsData();
			fixupGraphics.PostLoad();
		}

		StartCoroutine(WaitTillLoading());
	}

	private IEnumerator WaitTillLoading()
	{
		UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, null, false);

		while (!SplashScreen.isFinished)
		{
			yield return null;
		}

		UnitySingleton<AudioBankLoader>.Instance.LoadLoadingBanks();

		yield return fmodDelay;

		while (UnitySingleton<AudioBankLoader>.Instance.IsLoading())
		{
			yield return null;
		}

		yield return fmodDelay;

		UnitySingleton<UILoadingCanvas>.Instance.ShowLoadingScreen(this, null, true);

		Crosstales.BWF.BWFManager.CreateInstance(true, true, true);
		while (!Crosstales.BWF.BWFManager.GetRawInstance() || !Crosstales.BWF.BWFManager.GetRawInstance().isReady)
		{
			yield return null;
		}

		UnitySingleton<AudioBankLoader>.Instance.Load();

		yield return new WaitUntil(() => { return UnitySingleton<PersistentContentManager>.Instance.IsLoaded(); });

		AsyncOperation asyncOperation = SceneManager.LoadSceneAsync(MainMenuScene);
		// Held back so the main menu can load in the background while the full audio bank load
		// started above finishes.
		asyncOperation.allowSceneActivation = false;

		yield return fmodDelay;

		while (UnitySingleton<AudioBankLoader>.Instance.IsLoading())
		{
			yield return null;
		}

		yield return fmodDelay;

		// While activation is held, Unity's load progress stops at 0.9, so this waits for a fully
		// loaded but inactive scene before switching to it.
		yield return new WaitUntil(() => { return asyncOperation.progress >= 0.9f; });

		asyncOperation.allowSceneActivation = true;
	}
}
