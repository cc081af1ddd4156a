/*
 * Acts as one hub that shows and hides the game's modal prompts: network joining, a generic titled
 * prompt with buttons, early access, respawn choice, save-data loading, an on-screen keyboard and
 * platform sign-in. Each Show, Hide and IsShowing wrapper forwards to a serialized child prompt,
 * and does nothing or reports false when that reference is unset. Awake puts every prompt except
 * sign-in into its closed state, so prompts start hidden when the canvas is created. The canvas
 * itself is shown and hidden by toggling its GameObject, and its CanvasGroup gates interaction for
 * all prompts at once.
 */
using System;
using Triangle;
using UnityEngine;
using static UISignInPrompt;

[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasGroup))]
[UnitySingleton(new UnitySingletonAttribute.Type[] { UnitySingletonAttribute.Type.DontDestroyOnLoad, UnitySingletonAttribute.Type.DestroyOnLoad }, false, "Prefabs/UI/Prompts-Canvas")]
public class UIPromptsCanvas : UnitySingleton<UIPromptsCanvas>, IUICanvas
{
    [SerializeField] UINetworkJoining networkJoiningUI = null;
    [SerializeField] UIGenericPrompt genericPrompt = null;
    [SerializeField] UIEarlyAccessPrompt earlyAccessPrompt = null;
    [SerializeField] UIRespawnPrompt respawnPrompt = null;
    [SerializeField] UILoadingSaveData loadingSaveDataPrompt = null;
    [SerializeField] UIKeyboardPrompt keyboardPrompt = null;
    [SerializeField] UISignInPrompt signInPrompt = null;

    // Fetched in Awake; the RequireComponent attribute makes sure a CanvasGroup is there for
    // SetInteractable to use.
    protected CanvasGroup canvasGroup = null;
    protected override void Awake()
    {
        base.Awake();

        canvasGroup = GetComponent<CanvasGroup>();

        // Forces each prompt closed at startup; signInPrompt is not reset here, so it keeps
        // whatever state its own object starts in.
        HideJoiningUI();
        HideGenericPrompt();
        HideEarlyAccessPrompt(true);
        HideRespawnPrompt();

        HideLoadingSaveDataPrompt();
        HideKeyboard();
    }

    public bool IsShowingEarlyAccessPrompt()
    {
        if (!earlyAccessPrompt)
        {
            return false;
        }

        return earlyAccessPrompt.IsShowing();
    }

    public void ShowSignInPrompt()
    {
        if (signInPrompt)
        {
            signInPrompt.Show();
        }
    }
    public void HideSignInPrompt()
    {
        if (signInPrompt)
        {
            signInPrompt.Hide();
        }
    }

    public void ShowJoiningUI()
    {
        if (networkJoiningUI)
        {
            networkJoiningUI.Show();
        }
    }

    public void HideJoiningUI()
    {
        if (networkJoiningUI)
        {
            networkJoiningUI.Hide();
        }
    }

    // Title and question text are fixed, and only the button set varies; each button is a
    // RespawnButtonAction that carries a sprite.
    public void ShowRespawnPrompt(params RespawnButtonAction[] buttonActions)
    {
        if (respawnPrompt)
        {
            respawnPrompt.ShowPrompt("Respawn", "Where would you like to respawn?", buttonActions);
        }
    }
    public void HideRespawnPrompt()
    {
        if (respawnPrompt)
        {
            respawnPrompt.HidePrompt();
        }
    }

    public void ShowGenericPrompt(string title, string description, params PromptButtonAction[] buttonAction)
    {
        // The joining overlay is closed before a generic prompt opens, so this path never leaves
        // the two showing together.
        HideJoiningUI();
        if (genericPrompt)
        {
            genericPrompt.ShowPrompt(title, description, buttonAction);
        }
    }
    public void HideGenericPrompt()
    {
        if (genericPrompt)
        {
            genericPrompt.HidePrompt();
        }
    }

    public void ShowEarlyAccessPrompt(UIElement previousShowing)
    {
        if (earlyAccessPrompt)
        {
            earlyAccessPrompt.ShowEarlyAccess(previousShowing);
        }
    }
    public void HideEarlyAccessPrompt(bool bShowPrevious = true)
    {
        if (earlyAccessPrompt)
        {
            earlyAccessPrompt.HideEarlyAccess(bShowPrevious);
        }
    }

    public void ShowLoadingSaveDataPrompt()
    {
        if (loadingSaveDataPrompt)
        {
            loadingSaveDataPrompt.Show();
        }
    }
    public void HideLoadingSaveDataPrompt()
    {
        if (loadingSaveDataPrompt)
        {
            loadingSaveDataPrompt.Hide();
        }
    }

    // characterLimit defaults to int.MaxValue, which in practice means no limit; a null
    // defaultText is passed straight through to the keyboard prompt.
    public void ShowKeyboard(UIKeyboardPrompt.OnKeyboardCompleted onKeyboardCompleted, int characterLimit = int.MaxValue, string defaultText = null)
    {
        if (keyboardPrompt)
        {
            keyboardPrompt.ShowKeyboard(onKeyboardCompleted, characterLimit, defaultText);
        }
    }
    public void HideKeyboard()
    {
        if (keyboardPrompt)
        {
            keyboardPrompt.HideKeyboard();
        }
    }
    public void ConfirmKeyboardInput()
    {
        if (keyboardPrompt)
        {
            keyboardPrompt.ConfirmKeyboardInput();
        }
    }

    //IUICanvas
    public void Hide()
    {
        // Deactivating the GameObject hides every child prompt at once without touching their own
        // shown state; the IsShowing check skips redundant SetActive calls.
        if (IsShowing())
        {
            gameObject.SetActive(false);
        }
    }
    public void Show()
    {
        if (!IsShowing())
        {
            gameObject.SetActive(true);
        }
    }

    // Uses activeSelf, so the canvas reports showing even when a parent object is inactive.
    public bool IsShowing()
    {
        return gameObject.activeSelf;
    }

    // Toggles interaction for every prompt under the CanvasGroup; visibility is unaffected.
    public void SetInteractable(bool bInteractable)
    {
        if (canvasGroup)
        {
            canvasGroup.interactable = bInteractable;
        }
    }

    public void Toggle()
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

    // As with the other IsShowing helpers, a missing prompt reference counts as not showing.
    public bool IsShowingGeneric()
    {
        if (!genericPrompt)
        {
            return false;
        }

        return genericPrompt.IsShowing();
    }

    public bool IsShowingRespawnPrompt()
    {
        if (!respawnPrompt)
        {
            return false;
        }

        return respawnPrompt.IsShowing();
    }

    public bool IsShowingSignInPrompt()
    {
        if (!signInPrompt)
        {
            return false;
        }

        return signInPrompt.IsShowing();
    }
}
