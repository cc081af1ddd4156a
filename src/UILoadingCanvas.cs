/*
 * Runs a persistent loading screen from a queue of LoadingHandle entries. ShowLoadingScreen
 * appends an entry, replacing any earlier one for the same handle, and starts UpdateLoading if it
 * isn't running. That coroutine shows the uILoadingGame panel, polls the front entry, and removes
 * it once it reports done twice, one second apart; HideLoadingScreen drops an entry directly. When
 * the queue empties, the coroutine stops loading music and hides the panel, and
 * onLoadingScreenShow and onLoadingScreenHide relay the panel's own show and hide events.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UILoadingCanvasInstance : UnitySingleton<UILoadingCanvas>
{

}

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.CreateAndMarkAsPersistent, false, "Prefabs/UI/Loading-Canvas")]
public class UILoadingCanvas : UnitySingleton<UILoadingCanvas>, IUIElement
{
    public Action onLoadingScreenShow = null;
    public Action onLoadingScreenHide = null;

    [SerializeField]
    private UILoadingGame uILoadingGame;

    /// <summary>
    /// Only index 0 is polled; later entries wait their turn.
    /// </summary>
    private List<LoadingHandle> loadingHandles = new List<LoadingHandle>();
    /// <summary>
    /// True while this class has loading music playing, so the stop call is made once.
    /// </summary>
    private bool bPlayingLoadingMusic = false;
    /// <summary>
    /// Non-null while UpdateLoading runs, which keeps a second coroutine from starting.
    /// </summary>
    private Coroutine loadingCoroutine = null;

    protected override void Awake()
    {
        base.Awake();

        if (uILoadingGame)
        {
            uILoadingGame.onShow += () =>
            {
                onLoadingScreenShow?.Invoke();
            };

            uILoadingGame.onHide += () =>
            {
                onLoadingScreenHide?.Invoke();
            };

            uILoadingGame.ForceHide();
        }
    }

    /// <summary>
    /// A repeated handle is removed and re-added at the end with its new check and music flag: with
    /// [A, B] queued, showing A again gives [B, A].
    /// </summary>
    public void ShowLoadingScreen(object handle, Func<bool> loadFuc = null, bool bPlayLoadingMusic = true)
    {
        // handle has already been entered, remove it
        for (int i = 0; i < loadingHandles.Count; ++i)
        {
            LoadingHandle loadingHandle = loadingHandles[i];
            if (loadingHandle.IsHandle(handle))
            {
                loadingHandles.RemoveAt(i);
                break;
            }
        }

        // translate into a handle
        LoadingHandle newLoadingHandle = new LoadingHandle(handle, loadFuc, bPlayLoadingMusic);

        // add it to the queue
        loadingHandles.Add(newLoadingHandle);

        if (loadingCoroutine == null)
        {
           loadingCoroutine = StartCoroutine(UpdateLoading());
        }
    }

    public void HideLoadingScreen(object handle)
    {
        // Removes at most one entry; the running coroutine notices the shorter queue on its next
        // pass.
        for (int i = loadingHandles.Count - 1; i >= 0; --i)
        {
            LoadingHandle loadingHandle = loadingHandles[i];
            if (loadingHandle.IsHandle(handle))
            {
                loadingHandles.RemoveAt(i);
                break;
            }
        }
    }

    private IEnumerator UpdateLoading()
    {
        if (!uILoadingGame)
        {
            yield break;
        }

        while (loadingHandles.Count > 0)
        {
            LoadingHandle loadingHandle = loadingHandles[0];

            bool bMusicAllowed = loadingHandle.IsMusicAllowed();
            // The front entry decides the music: one that disallows it stops music started for an
            // earlier entry.
            if (bPlayingLoadingMusic && !bMusicAllowed)
            {
                bPlayingLoadingMusic = false;
                UnitySingleton<LoadingMusicManager>.Instance.StopLoadingMusic();
            }

            if (bMusicAllowed)
            {
                bPlayingLoadingMusic = true;
                UnitySingleton<LoadingMusicManager>.Instance.PlayLoadingMusic();
            }

            // Called every pass; UILoadingGame.Show returns early while the panel is already
            // showing.
            uILoadingGame.Show();

            yield return new WaitForSeconds(0.1f);

            // Polled every 0.1 seconds until the handle is gone or its check returns true.
            if (loadingHandle.Invoke())
            {
                // loading has ended, wait a little bit for a cinematic effect
                yield return new WaitForSeconds(1.0f);

                // After the pause the check runs again, so loading that stopped reporting done
                // keeps its entry and polling resumes; a finishing entry thus holds the screen for
                // at least about 1.1 seconds.
                if (loadingHandle.Invoke() && loadingHandles.Count > 0)
                {
                    // Removes this entry only; HideLoadingScreen or a repeat ShowLoadingScreen may
                    // have taken it out or changed the front during the wait.
                    loadingHandles.Remove(loadingHandle);
                }
            }
        }

        if (bPlayingLoadingMusic)
        {
            bPlayingLoadingMusic = false;
            UnitySingleton<LoadingMusicManager>.Instance.StopLoadingMusic();
        }

        uILoadingGame.Hide();
        // Cleared so the next ShowLoadingScreen starts a new coroutine.
        loadingCoroutine = null;
    }

    /// <summary>
    /// Queues an entry whose check reports done only when persistent content, scene loads, audio
    /// banks and terrain trees are all finished, and the network manager is absent, not connected
    /// or flushed.
    /// </summary>
    public void ShowLoadingScreenTillScenesNetworkAndLoadingHasFinished(object handle, bool bPlayLoadingMusic = true)
    {
        // Fetched once here; the check keeps this reference, and Unity's null test notices if it
        // is destroyed later.
        HawkNetworkManager networkManager = HawkNetworkManager.DefaultInstance;

        Func<bool> hasFinishedLoading = () =>
        {
            // check persistent content
            if (!UnitySingleton<PersistentContentManager>.Instance.IsLoaded())
            {
                return false;
            }

            // check scenes
            if (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            {
                return false;
            }

            // audio
            if (UnitySingleton<AudioBankLoader>.Instance && UnitySingleton<AudioBankLoader>.Instance.IsLoading())
            {
                return false;
            }

            // trees
            if(WobblyTerrainTreeAndDetailManager.Instance && !WobblyTerrainTreeAndDetailManager.Instance.HasFinishedLoading())
            {
                return false;
            }

            // default instance
            if (!networkManager || !networkManager.IsConnected())
            {
                return true;
            }

            // if the network manager has flushed, we are done loading
            if (networkManager.HasFlushed())
            {
                return true;
            }

            return false;
        };
        ShowLoadingScreen(handle, hasFinishedLoading, bPlayLoadingMusic);
    }


    /// <summary>
    /// Reports the loading panel, whereas IsShowing below reports this canvas object's own active
    /// state.
    /// </summary>
    public bool IsShowingLoading()
    {
        if (!uILoadingGame)
        {
            return false;
        }

        return uILoadingGame.IsShowing();
    }

    // IUIElement
    public virtual bool IsShowing()
    {
        return gameObject.activeInHierarchy;
    }

    public virtual void Show()
    {
        if (!IsShowing())
        {
            gameObject.SetActive(true);
        }
    }

    public virtual void Hide()
    {
        if (IsShowing())
        {
            gameObject.SetActive(false);
        }
    }

    public virtual void Toggle()
    {
        if (IsShowing())
        {
            Hide();
        }
        else
        {
            Show();
        }
    }
}
