/*
 * Runs the options screen. Its UIOptionsPage children act as tabs, one shown at a time, switched
 * by tab clicks, the on-screen LB/RB buttons or shoulder callbacks from ConstantEventSystem. Each
 * Show rebuilds every page for the last active Rewired player and opens the first. Hide clears the
 * pages, resumes input, removes the callbacks and shows again the element that opened it. Apply
 * and Discard run across every page and then hide. The cancel action from any player also hides
 * the screen.
 */
using FMODUnity;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[UnitySingletonAttribute(UnitySingletonAttribute.Type.CreateNewIfNotExists, true, "Prefabs/UI/Options-Canvas", false, true)]
public class UIOptionsCanvas : UICanvas
{
    [SerializeField] private Button lbButton;
    [SerializeField] private Button rbButton;

    /// <summary>
    /// Shown again by Hide and then cleared, so it comes back only once.
    /// </summary>
    private UIElement previousShowing;
    private UIOptionsPage[] pages;
    private UIOptionsPage currentPage;
    /// <summary>
    /// Set by Show(UIElement); used to build pages and to check the last controller and cancel
    /// input.
    /// </summary>
    private Rewired.Player activeLocalplayer;

    private static string Rewired_CancelActionName = "UICancel";
    /// <summary>
    /// Set when any page reports a change and by Discard; Apply clears it.
    /// </summary>
    private bool bIsDirty;

    protected override void Awake()
    {
        base.Awake();

        // includeInactive is true, so pages on inactive GameObjects are also found and wired.
        pages = GetComponentsInChildren<UIOptionsPage>(true);
        if (pages != null)
        {
            foreach (UIOptionsPage page in pages)
            {
                if (page)
                {
                    page.onDirty += OnDirty;
                    page.SetOnTabClicked(OnTabClicked);
                }
            }
        }

        if (lbButton)
        {
            lbButton.onClick.AddListener(OnLBButtonPressed);
        }

        if (rbButton)
        {
            rbButton.onClick.AddListener(OnRBButtonPressed);
        }

        ForceHide();
    }

    void OnDirty()
    {
        bIsDirty = true;
    }

    private void OnTabClicked(UIOptionsPage page)
    {
        if (!page)
        {
            return;
        }

        ShowPage(page);
    }

    private void ShowPage(UIOptionsPage page)
    {
        if (currentPage)
        {
            currentPage.HidePage();
        }

        if (page)
        {
            page.ShowPage();

            RectTransform rectTransform = page.GetComponent<RectTransform>();
            if (rectTransform)
            {
                // Moving the page to last sibling draws it above the other pages.
                rectTransform.SetAsLastSibling();
            }
        }

        currentPage = page;
    }

    private void ShowFirstPage()
    {
        if (pages == null || pages.Length == 0)
        {
            return;
        }

        ShowPage(pages[0]);
    }

    private void CheckLBRBVisibility()
    {
        // With no player or no last active controller, the LB/RB buttons keep their current
        // visibility.
        if (activeLocalplayer == null)
        {
            return;
        }
        Rewired.Controller lastActiveController = activeLocalplayer.controllers.GetLastActiveController();

        if (lastActiveController == null)
        {
            return;
        }

        if (lastActiveController.type == ControllerType.Joystick)
        {
            if (lbButton && rbButton)
            {
                lbButton.gameObject.SetActive(true);
                rbButton.gameObject.SetActive(true);
            }
        }
        else
        {
            if (lbButton && rbButton)
            {
                lbButton.gameObject.SetActive(false);
                rbButton.gameObject.SetActive(false);
            }
        }
    }

    private void ClearAndCreateOptionsMenu()
    {
        ClearOptionsMenu();
        CreateOptionsMenu();
    }

    private void CreateOptionsMenu()
    {
        foreach (UIOptionsPage page in pages)
        {
            page.CreateOptionsPage(activeLocalplayer);
            page.HidePage();
        }
    }

    private void ClearOptionsMenu()
    {
        foreach (UIOptionsPage page in pages)
        {
            page.ClearOptionsPage();
        }
    }

    public void Show(UIElement currentShowing)
    {
        previousShowing = currentShowing;
        // Chosen before Show() so the page rebuild there uses this player; calling Show() alone
        // keeps the previous player.
        activeLocalplayer = GetLastActivePlayer();

        if (currentShowing != null)
        {
            currentShowing.Hide();
        }

        Show();
    }

    public override void Show()
    {
        base.Show();

        // Without ConstantEventSystem the canvas still shows, but input is not paused, no pages
        // are built and no LB/RB callbacks are added.
        if (!UnitySingleton<ConstantEventSystem>.Instance)
        {
            return;
        }

        PauseInput();
        ClearAndCreateOptionsMenu();
        ShowFirstPage();
        UnitySingleton<ConstantEventSystem>.Instance.AddLBPressedCallback(OnLBPressed);
        UnitySingleton<ConstantEventSystem>.Instance.AddRBPressedCallback(OnRBPressed);
        CheckLBRBVisibility();
    }

    /// <summary>
    /// If the caller is the element this canvas would restore, it is forgotten so it is not shown
    /// again. Discard itself calls Hide, so Hide runs twice on this path.
    /// </summary>
    public void Hide(UIElement previousShowing)
    {
        if (this.previousShowing == previousShowing)
        {
            this.previousShowing = null;
        }

        Discard();
        Hide();
    }

    public override void Hide()
    {
        base.Hide();
        ResumeInput();

        if (previousShowing)
        {
            previousShowing.Show();
            previousShowing = null;
        }

        UnitySingleton<ConstantEventSystem>.Instance.RemoveLBPressedCallback(OnLBPressed);
        UnitySingleton<ConstantEventSystem>.Instance.RemoveRBPressedCallback(OnRBPressed);
        ClearOptionsMenu();
    }

    protected override void OnLastActiveControllerChanged(Controller controller)
    {
        base.OnLastActiveControllerChanged(controller);
        CheckLBRBVisibility();
    }

    public void Apply()
    {
        foreach (UIOptionsPage page in pages)
        {
            page.Apply();
        }

        bIsDirty = false;
        Hide();
    }

    public void Discard()
    {
        foreach (UIOptionsPage page in pages)
        {
            page.Discard();
        }

        bIsDirty = true;
        Hide();
    }

    private void Update()
    {
        // While UIPromptsCanvas reports a generic prompt, such as the Defaults confirmation,
        // cancel is not handled here.
        if (UnitySingleton<UIPromptsCanvas>.Instance.IsShowingGeneric())
        {
            return;
        }

        if (this.activeLocalplayer != null)
        {
            // The active player is checked first and then every Rewired player, so any player's
            // cancel closes the menu; GetButton stays true on every frame the button is held.
            if (this.activeLocalplayer.GetButton(Rewired_CancelActionName))
            {
                Hide();
                return;
            }
        }

        foreach (Rewired.Player player in ReInput.players.Players)
        {
            if (player.GetButton(Rewired_CancelActionName))
            {
                Hide();
                return;
            }
        }
    }

    public void Defaults()
    {
        // Yes discards pending edits and hides the canvas before resetting the saved options; No
        // only closes the prompt.
        UnitySingleton<UIPromptsCanvas>.Instance.ShowGenericPrompt("Default Options", "Are you sure you want to set your options to default?", new PromptButtonAction[]
        {
            new PromptButtonAction("Yes", delegate()
            {
                if (SaveGameManager.Instance)
                {
                    Discard();
                    SaveGameManager.Instance.DefaultOptions();
                }
            }),
            new PromptButtonAction("No", null),
        });
    }

    private void OnLBPressed()
    {
        if (lbButton)
        {
            // Going through the button's submit runs its onClick handler, with its sound and page
            // change. Button does this only while it is active and interactable, so the shoulder
            // press does nothing while LB is hidden for non-joystick input.
            lbButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    [SerializeField] [FMODUnity.EventRef] private string lbRBSoundClick = "event:/UI/UI_ButtonClick";
    private int buttonIteration;

    private void OnLBButtonPressed()
    {
        FMODUnity.RuntimeManager.PlayOneShot(lbRBSoundClick, Vector3.zero);

        // The step count starts at zero; each recursion steps one page further to skip over
        // inactive pages.
        buttonIteration = 0;
        OnLBButtonPressed_Internal();
    }

    /// <summary>
    /// Example with 4 pages, current page 1 and page 0 inactive: the first pass steps once to page
    /// 0, which is inactive. The recursion then steps twice, through 0 and wrapping to 3, and shows
    /// page 3. After pages.Length tries nothing changes.
    /// </summary>
    private void OnLBButtonPressed_Internal()
    {
        if (buttonIteration >= pages.Length)
        {
            return;
        }


        // If currentPage is not in pages, FindIndex returns -1 and the first step back wraps to
        // the last page.
        int index = System.Array.FindIndex(pages, (UIOptionsPage x) => x == currentPage);
        buttonIteration++;
        for (int i = 0; i < buttonIteration; i++)
        {
            index--;
            if (index < 0)
            {
                index = pages.Length - 1;
            }
        }

        if (index >= 0)
        {
            if (pages[index].gameObject.activeInHierarchy)
            {
                ShowPage(pages[index]);
            }
            else
            {
                OnLBButtonPressed_Internal();
            }
        }
    }

    private void OnRBPressed()
    {
        if (rbButton)
        {
            rbButton.OnSubmit(new BaseEventData(EventSystem.current));
        }
    }

    private void OnRBButtonPressed()
    {
        FMODUnity.RuntimeManager.PlayOneShot(lbRBSoundClick, Vector3.zero);

        buttonIteration = 0;
        OnRBButtonPressed_Internal();
    }

    /// <summary>
    /// Same search as the LB version but stepping forward and wrapping to page 0. It stops after
    /// pages.Length tries if every candidate is inactive.
    /// </summary>
    private void OnRBButtonPressed_Internal()
    {
        if (buttonIteration >= pages.Length)
        {
            return;
        }

        // A missing currentPage gives -1, so the first step forward lands on page 0.
        int index = System.Array.FindIndex(pages, (UIOptionsPage x) => x == currentPage);
        buttonIteration++;
        for (int i = 0; i < buttonIteration; i++)
        {
            index++;
            if (index >= pages.Length)
            {
                index = 0;
            }
        }

        if (index < pages.Length)
        {
            if (pages[index].gameObject.activeInHierarchy)
            {
                ShowPage(pages[index]);
            }
            else
            {
                OnRBButtonPressed_Internal();
            }
        }
    }
}
