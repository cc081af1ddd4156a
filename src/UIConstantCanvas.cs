/*
 * Persistent canvas singleton that shows per-player join prompts and a saving icon, and implements
 * IUIElement by activating or deactivating its GameObject. Each save announced by
 * SaveGameManager.onPreSave shows the icon for three seconds. The subscription exists only while
 * the canvas is enabled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Rewired;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.Persistent, UnitySingletonAttribute.Type.Instance }, false, "Prefabs/UI/Constant-Canvas", false, true)]
public class UIConstantCanvas : UnitySingleton<UIConstantCanvas>, IUIElement
{
    #region LocalPlayerJoins

    [SerializeField]
    private UIConstantLocalPlayerJoin[] localPlayerJoins;

    #endregion

    #region SavingIcon

    [SerializeField]
    private RectTransform savingTransform;

    private Coroutine savingCoroutine;

    #endregion

    protected override void Awake()
    {
        base.Awake();

        // Join prompts and the saving icon start hidden.
        if (localPlayerJoins != null)
        {
            foreach (UIConstantLocalPlayerJoin playerJoin in localPlayerJoins)
            {
                playerJoin?.ForceHide();
            }
        }

        if(savingTransform)
        {
            savingTransform.gameObject.SetActive(false);
        }
    }

    private void OnEnable()
    {
        SaveGameManager.onPreSave += OnPreSave;
    }

    private void OnDisable()
    {
        SaveGameManager.onPreSave -= OnPreSave;
    }

    private void OnPreSave()
    {
        // Stopping the running coroutine first means back-to-back saves keep the icon visible
        // until three seconds after the latest one rather than the first.
        if (savingCoroutine != null)
        {
            StopCoroutine(savingCoroutine);
        }

        savingCoroutine = StartCoroutine(PostSaving());
    }

    private IEnumerator PostSaving()
    {
        ShowSavingIcon();
        yield return new WaitForSeconds(3f);
        HideSavingIcon();
        savingCoroutine = null;
    }

    #region LocalPlayerJoins

    public void ShowLocalPlayerJoin(string action, Player player)
    {
        if (player == null)
            return;

        // Prompts are indexed by Rewired player id, so slot 0 belongs to player 0; ids outside the
        // array are ignored.
        int playerID = player.id;

        //Guard
        if (playerID < 0 || playerID >= localPlayerJoins.Length)
            return;

        localPlayerJoins[playerID]?.Show(action, player);
    }

    public void HideLocalPlayerJoin(Player player)
    {
        if (player == null)
            return;

        int playerID = player.id;

        //Guard
        if (playerID < 0 || playerID >= localPlayerJoins.Length)
            return;

        localPlayerJoins[playerID].Hide();
    }

    #endregion

    #region Saving Icon

    public void ShowSavingIcon()
    {
        if (savingTransform)
        {
            savingTransform.gameObject.SetActive(true);
        }
    }

    public void HideSavingIcon()
    {
        if (savingTransform)
        {
            savingTransform.gameObject.SetActive(false);
        }
    }

    #endregion

    #region IUIElement

    // Uses activeInHierarchy, so the canvas reports hidden when a parent is inactive even if its
    // own object is active.
    public virtual bool IsShowing()
    {
        return gameObject.activeInHierarchy;
    }

    public virtual void Show()
    {
        if (IsShowing())
            return;

        gameObject.SetActive(true);
    }

    public virtual void Hide()
    {
        if (!IsShowing())
            return;

        // Deactivating the object triggers OnDisable, which unsubscribes from saves, and stops any
        // running coroutine on it.
        gameObject.SetActive(false);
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

    #endregion
}
