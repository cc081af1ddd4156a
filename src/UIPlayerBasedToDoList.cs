/*
 * Drives a per-player to-do panel that grows and shrinks vertically, fills itself with buttons for
 * the missions reported by WorldMissionManager, and opens a side description for a pressed
 * mission. ShowTodoList and HideTodoList stop whichever open or close coroutine is running before
 * starting their own, so only one panel animation runs at a time. Opening ends by building the
 * buttons, linking their controller navigation and selecting the first button; closing destroys
 * them. Each frame, moving the selection away from the description closes it. Both animations wait
 * for the description's own animation to finish first.
 */
using FMODUnity;
using Rewired;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPlayerBasedToDoList : UIPlayerBasedElement, IUIRightMove
{
    /// <summary>
    /// Rewired action name whose bound input glyph is shown on toggleInputImage.
    /// </summary>
    public const string Rewired_TodoList_Toggle = "TodoList";

    [SerializeField]
    private RectTransform missionListTransform;

    /// <summary>
    /// Panel height when fully open; the open and close coroutines interpolate the height between
    /// this and missionListHeight_Close over 0.2 seconds.
    /// </summary>
    [SerializeField]
    private float missionListHeight_Open;

    [SerializeField]
    private float missionListHeight_Close;

    [SerializeField]
    private UnityEngine.RectTransform content;

    /// <summary>
    /// Marker child of content; completed-mission buttons are inserted directly after it, and
    /// PopulateMissions does nothing when it is unassigned.
    /// </summary>
    [SerializeField]
    private UnityEngine.RectTransform completedMissionContentChild;

    [SerializeField]
    private Image toggleInputImage;

    [SerializeField]
    private UIPlayerBasedToDoListMissionButton missionButtonPrefab;

    [SerializeField]
    private UIPlayerBasedToDoListMissionButton missionButtonCompletedPrefab;

    [SerializeField]
    private UnityEngine.GameObject missionListScrollView;

    [SerializeField]
    private UIPlayerBasedToDoListDescription description;

    /// <summary>
    /// Pairs each mission category with its header under content; Awake copies them into
    /// categoryContentsDic, and a category listed twice makes Dictionary.Add throw.
    /// </summary>
    [SerializeField]
    private UIToDoMissionCategoryContent[] categoryContents;
    private Dictionary<WorldMissionCategory, RectTransform> categoryContentsDic = new Dictionary<WorldMissionCategory, RectTransform>();

    [SerializeField, EventRef]
    private string openSound;

    [SerializeField, EventRef]
    private string closeSound;

    [SerializeField]
    private Image toggleMissionActiveGlythImage;

    /// <summary>
    /// Objects shown only once the panel is fully open, and hidden at the start of both animations.
    /// </summary>
    [SerializeField]
    private GameObject[] showWhenVisible;

    /// <summary>
    /// Layouts rebuilt immediately whenever the showWhenVisible objects are revealed.
    /// </summary>
    [SerializeField]
    private RectTransform[] rebuildLayoutOnVisible;

    [SerializeField]
    private ScrollRect scroll;

    /// <summary>
    /// Every mission button built by PopulateMissions, kept so ClearAllMissions can destroy them.
    /// </summary>
    List<UIPlayerBasedToDoListMissionButton> showingButtons = new List<UIPlayerBasedToDoListMissionButton>();
    /// <summary>
    /// Handle of the running open or close coroutine, so that starting one can stop the other.
    /// </summary>
    Coroutine missionListCoroutine;
    /// <summary>
    /// Set as soon as ShowTodoList is called and cleared as soon as HideTodoList is, without
    /// waiting for the animations.
    /// </summary>
    bool bIsShowing = false;

    /// <summary>
    /// True while CloseMissionList runs; OnMissionItemButtonPressed ignores presses while it is
    /// set.
    /// </summary>
    bool bClosingTodoList = false;
    /// <summary>
    /// Time of the last glyph refresh; Update refreshes again once 0.5 seconds have passed.
    /// </summary>
    float updateGlythTime = 0f;

    protected override void Awake()
    {
        base.Awake();

        // Initialize animation positions.
        Vector2 sizeDelta = missionListTransform.sizeDelta;
        // Starts collapsed, so the first ShowTodoList grows from the closed height.
        sizeDelta.y = missionListHeight_Close;
        missionListTransform.sizeDelta = sizeDelta;

        SetShowWhenVisible(false);

        if (content)
        {
            content.gameObject.SetActive(false);
        }

        foreach (UIToDoMissionCategoryContent categoryContent in categoryContents)
        {
            categoryContentsDic.Add(categoryContent.category, categoryContent.content);
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        UpdateGlyths();
    }

    private void Update()
    {
        CheckDescriptionFocus();

        // Glyphs are polled at most twice a second; controller switches refresh them at once
        // through OnLastActiveControllerChanged.
        if (Time.time - updateGlythTime >= 0.5f)
        {
            updateGlythTime = Time.time;
            UpdateGlyths();
        }
    }

    /// <summary>
    /// Mission button currently marked with SetToDoSelected(true); OnMissionItemButtonPressed also
    /// compares against it to detect a second press on the same mission.
    /// </summary>
    UIPlayerBasedToDoListMissionButton activeButton;
    /// <summary>
    /// Last selection handled by CheckDescriptionFocus, so the work runs only when the selection
    /// changes.
    /// </summary>
    GameObject currentSelected;
    /// <summary>
    /// Reacts when the selection moves to an object outside the description. It closes an open
    /// description, then moves the highlight to the mission button that holds the new selection. If
    /// the selection is not inside a mission button, the highlight is cleared. Selections inside
    /// the description, and an empty selection, are ignored, so the description can be navigated
    /// without closing.
    /// </summary>
    void CheckDescriptionFocus()
    {
        GameObject selected = GetSelected();

        if (selected != currentSelected && selected && !selected.GetComponentElseParent<UIPlayerBasedToDoListDescription>())
        {
            UIPlayerBasedToDoListMissionButton refSelect = selected.GetComponentElseParent<UIPlayerBasedToDoListMissionButton>();
            if (description && description.IsShowing())
            {
                // currentSelected is left unchanged, so the same selection change is handled again
                // next frame once the animation has ended.
                if (description.IsAnimating())
                {
                    //Wait for it to finish first, then do it.
                    return;
                }

                description.HideDescription(this);
                currentSelected = null;
            }

            if (activeButton != refSelect)
            {
                if (activeButton)
                {
                    activeButton.SetToDoSelected(false);
                }

                activeButton = refSelect;

                if (activeButton)
                {
                    activeButton.SetToDoSelected(true);
                }
            }

            currentSelected = selected;
        }
    }

    /// <summary>
    /// Restarts the open animation even when the panel is already open, which collapses it and
    /// rebuilds its buttons.
    /// </summary>
    public void ShowTodoList()
    {
        if (missionListCoroutine != null)
        {
            StopCoroutine(missionListCoroutine);
            missionListCoroutine = null;
        }

        missionListCoroutine = StartCoroutine(OpenMissionList());
        bIsShowing = true;

        // A stopped CloseMissionList never reaches its own reset, so the flag is cleared here.
        bClosingTodoList = false;

        SetFirstSelected();
    }

    /// <summary>
    /// With bInstant the panel collapses and its buttons are destroyed within this call; otherwise
    /// CloseMissionList does it over 0.2 seconds, after the description finishes animating.
    /// </summary>
    public void HideTodoList(bool bInstant = false)
    {
        if (missionListCoroutine != null)
        {
            StopCoroutine(missionListCoroutine);
            missionListCoroutine = null;
        }

        bIsShowing = false;

        if (description)
        {
            description.HideDescription(this);
        }

        if (bInstant)
        {
            HideInstant(true);
            bClosingTodoList = false;
            return;
        }
        else
        {
            missionListCoroutine = StartCoroutine(CloseMissionList());
        }
    }

    public void ToggleTodoList()
    {
        // Decides from bIsShowing, so toggling during the open animation starts closing.
        if (IsTodoListShowing())
        {
            HideTodoList(false);
        }
        else
        {
            ShowTodoList();
        }
    }

    IEnumerator OpenMissionList()
    {
        //Cache size
        Vector2 sizeDelta = missionListTransform.sizeDelta;
        sizeDelta.y = missionListHeight_Close;
        missionListTransform.sizeDelta = sizeDelta;

        //Close so we can animate.
        if (content)
        {
            content.gameObject.SetActive(false);
        }

        if (missionListScrollView)
        {
            missionListScrollView.gameObject.SetActive(false);
        }

        SetShowWhenVisible(false);

        //Wait until the description is done animating.
        if (description)
        {
            // During this wait the panel stays at the closed height with its content hidden.
            yield return new WaitUntil(()=> { return !description.IsAnimating(); });
        }

        //Open
        if (!string.IsNullOrEmpty(openSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(openSound);
        }

        float t_time = Time.time;
        float alpha = 0f;
        // alpha is measured after each frame, so the last pass has alpha above 1; Mathf.Lerp
        // clamps it, leaving exactly missionListHeight_Open. For example, 0.1 seconds in gives
        // alpha 0.5, halfway between the two heights.
        while (alpha <= 1f)
        {
            yield return null;
            alpha = (Time.time - t_time) / 0.2f;

            sizeDelta = missionListTransform.sizeDelta;
            sizeDelta.y = Mathf.Lerp(missionListHeight_Close, missionListHeight_Open, alpha);
            missionListTransform.sizeDelta = sizeDelta;
        }

        //Show
        SetShowWhenVisible(true);
        if (content)
        {
            content.gameObject.SetActive(true);
        }

        if (missionListScrollView)
        {
            missionListScrollView.gameObject.SetActive(true);
        }

        // Buttons are created only once the panel is at full height and content is active.
        PopulateMissions();
    }

    IEnumerator CloseMissionList()
    {
        //Cache open size
        Vector2 sizeDelta = missionListTransform.sizeDelta;
        // Snaps to the open height first, so a close that interrupts an opening animation jumps to
        // full height and then shrinks.
        sizeDelta.y = missionListHeight_Open;
        missionListTransform.sizeDelta = sizeDelta;

        //Hide list.
        SetShowWhenVisible(false);

        bClosingTodoList = true;

        //Wait until the description is done animating.
        if (description)
        {
            yield return new WaitUntil(() => { return !description.IsAnimating(); });
        }

        //Close
        if (!string.IsNullOrEmpty(closeSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(closeSound);
        }

        float t_time = Time.time;
        float alpha = 0f;
        // Buttons are destroyed before shrinking, but the height is kept so the loop below can
        // animate it down.
        HideInstant(false);
        while (alpha <= 1f)
        {
            yield return null;
            alpha = (Time.time - t_time) / 0.2f;

            sizeDelta = missionListTransform.sizeDelta;
            sizeDelta.y = Mathf.Lerp(missionListHeight_Open, missionListHeight_Close, alpha);
            missionListTransform.sizeDelta = sizeDelta;
        }
        bClosingTodoList = false;
    }

    /// <summary>
    /// Passing false for bCollapseTodoList keeps the current height, for use by the animated close.
    /// </summary>
    void HideInstant(bool bCollapseTodoList = true)
    {
        if(content)
        {
            content.gameObject.SetActive(false);
        }

        if (missionListScrollView)
        {
            missionListScrollView.gameObject.SetActive(false);
        }

        ClearAllMissions();
        if (bCollapseTodoList)
        {
            Vector2 sizeDelta = missionListTransform.sizeDelta;
            sizeDelta.y = missionListHeight_Close;
            missionListTransform.sizeDelta = sizeDelta;
        }
    }

    /// <summary>
    /// Runs at the end of OpenMissionList. Each started active mission is placed right after its
    /// category header, and each completed mission right after completedMissionContentChild. Every
    /// new button goes to the same index, so buttons under one header end up in reverse of the
    /// manager's order. With the header at index 2, the first button goes to 3; the second,
    /// inserted at 3, pushes the first to 4.
    /// </summary>
    void PopulateMissions()
    {
        if (!completedMissionContentChild)
        {
            return;
        }

        ClearAllMissions();
        if (UnitySingleton<WorldMissionManager>.Instance && missionButtonPrefab)
        {
            List<WorldMission> activeMissions = UnitySingleton<WorldMissionManager>.Instance.GetActiveMissions();
            List<WorldMissionTask> missionTasks = new List<WorldMissionTask>();
            foreach (WorldMission mission in activeMissions)
            {
                if (mission.IsToDoSupport() && mission.HasMissionStarted())
                {
                    missionTasks.Clear();
                    mission.GetMissionTasks(missionTasks);

                    WorldMissionCategory missionCategory = mission.GetMissionCategory();
                    if(categoryContentsDic.TryGetValue(missionCategory, out RectTransform targetCategoryContent))
                    {
                        UIPlayerBasedToDoListMissionButton missionButton = Instantiate(missionButtonPrefab, content, false);
                        if (missionButton)
                        {
                            int siblingIdx = targetCategoryContent.transform.GetSiblingIndex() + 1;
                            missionButton.Setup(mission, this);
                            missionButton.onButtonPressed += OnMissionItemButtonPressed;
                            missionButton.transform.SetSiblingIndex(siblingIdx);
                            showingButtons.Add(missionButton);
                        }
                    }
                    else
                    {
                        // Missions with category None have no header and are left out without an
                        // error.
                        if (missionCategory != WorldMissionCategory.None)
                        {
                            Debug.LogError("No Category for " + missionCategory);
                        }
                    }
                }
            }

            foreach (WorldMission mission in UnitySingleton<WorldMissionManager>.Instance.GetCompletedMissions())
            {
                if (mission.IsToDoSupport())
                {
                    missionTasks.Clear();
                    mission.GetMissionTasks(missionTasks);

                    UIPlayerBasedToDoListMissionButton missionButton = Instantiate(missionButtonCompletedPrefab, content, false);
                    if (missionButton)
                    {
                        int siblingIdx = completedMissionContentChild.transform.GetSiblingIndex();
                        missionButton.Setup(mission, this);
                        missionButton.onButtonPressed += OnMissionItemButtonPressed;
                        missionButton.transform.SetSiblingIndex(siblingIdx + 1);
                        showingButtons.Add(missionButton);
                    }
                }
            }

            // Runs after all buttons are placed, so navigation follows the final sibling order.
            HandleControllerSupport();
        }

        if (content)
        {
            // Marks the layout rather than forcing it, so it is recalculated at the next layout
            // pass.
            LayoutRebuilder.MarkLayoutForRebuild(content);
        }
    }

    /// <summary>
    /// Chains the buttons under content in hierarchy order with explicit up and down navigation,
    /// and wraps the ends. With A, B and C, down goes A to B to C to A, and up goes A to C to B to
    /// A. The first button is then selected, passing whether the last active controller is a
    /// joystick. A single button gets no links but is still selected.
    /// </summary>
    void HandleControllerSupport()
    {
        if (!content)
        {
            return;
        }

        UIPlayerBasedToDoListMissionButton[] buttons = content.GetComponentsInChildren<UIPlayerBasedToDoListMissionButton>();
        if(buttons.Length > 0)
        {
            if(buttons.Length > 1)
            {
                for (int i = 0; i < buttons.Length - 1; i++)
                {
                    UIPlayerBasedToDoListMissionButton top = buttons[i];
                    UIPlayerBasedToDoListMissionButton bottom = buttons[i + 1];
                    if (top && bottom)
                    {
                        Button topButton = top.GetButton();
                        Button bottomButton = bottom.GetButton();

                        if (topButton && bottomButton)
                        {
                            Navigation topNav = topButton.navigation;
                            Navigation bottomNav = bottomButton.navigation;

                            topNav.mode = Navigation.Mode.Explicit;
                            bottomNav.mode = Navigation.Mode.Explicit;

                            topNav.selectOnDown = bottomButton;
                            bottomNav.selectOnUp = topButton;

                            topButton.navigation = topNav;
                            bottomButton.navigation = bottomNav;
                        }
                    }
                }

                UIPlayerBasedToDoListMissionButton first = buttons[0];
                UIPlayerBasedToDoListMissionButton last = buttons[buttons.Length - 1];

                if(first && last)
                {
                    Button firstButton = first.GetButton();
                    Button lastButton = last.GetButton();

                    if(firstButton && lastButton)
                    {
                        Navigation firstNav = firstButton.navigation;
                        Navigation lastNav = lastButton.navigation;
                        firstNav.selectOnUp = lastButton;
                        firstNav.mode = Navigation.Mode.Explicit;

                        lastNav.selectOnDown = firstButton;
                        lastNav.mode = Navigation.Mode.Explicit;

                        firstButton.navigation = firstNav;
                        lastButton.navigation = lastNav;
                    }
                }
            }

            SetFirstSelected(buttons[0].GetButton().gameObject, GetActiveControllerType() == Rewired.ControllerType.Joystick);
        }
    }

    /// <summary>
    /// Staged show started by OnMissionItemButtonPressed; it is stopped if another press arrives
    /// first.
    /// </summary>
    Coroutine tryingToShowCoroutine;
    /// <summary>
    /// Pressing a different mission, or any mission while the description is fully closed, shows
    /// that mission. Pressing the active mission while the description is open or animating hides
    /// it, so repeated presses toggle.
    /// </summary>
    void OnMissionItemButtonPressed(UIPlayerBasedToDoListMissionButton missionButton, WorldMission mission)
    {
        if(bClosingTodoList)
        {
            return;
        }

        if(tryingToShowCoroutine != null)
        {
            StopCoroutine(tryingToShowCoroutine);
        }

        if (description)
        {
            //We are not showing this one yet, so show it.
            if (missionButton != activeButton || (!description.IsShowing() && !description.IsAnimating()))
            {
                tryingToShowCoroutine = StartCoroutine(ShowDescription());

                IEnumerator ShowDescription()
                {
                    //If our description is showing, it is already doing to be doing a close animation, slowing down our animation/
                    //We have to stage the animations so the other one finishes first.
                    if(description)
                    {
                        description.HideDescription(this);

                        yield return new WaitUntil(() => { return !description.IsAnimating(); });

                        description.ShowDescription(this, missionButton);
                    }
                }
                // activeButton is updated at once, before the staged show finishes, so the next
                // press is judged against this mission.
                activeButton = missionButton;
            }
            //Hide
            else
            {
                description.HideDescription(this);
                activeButton = null;
            }
        }
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, so the objects remain until then even though
    /// the list is emptied now.
    /// </summary>
    void ClearAllMissions()
    {
        for(int i = 0; i < showingButtons.Count; ++i)
        {
            Destroy(showingButtons[i].gameObject);
        }

        showingButtons.Clear();
    }

    /// <summary>
    /// Refreshes glyphs at once instead of waiting for the half-second poll in Update.
    /// </summary>
    protected override void OnLastActiveControllerChanged(Rewired.ControllerType controllerType, Rewired.Controller controller)
    {
        base.OnLastActiveControllerChanged(controllerType, controller);
        UpdateGlyths();
    }

    /// <summary>
    /// Right-stick input reaches the description's scroll only while it is fully open and not
    /// animating.
    /// </summary>
    public void OnUIRightMove(AxisEventData axisEvent)
    {
        if (description && description.IsShowing() && !description.IsAnimating())
        {
            description.OnUIRightMove(axisEvent);
        }
    }

    /// <summary>
    /// Looks up this player's glyphs for the list toggle action and for the mission toggle-active
    /// action.
    /// </summary>
    void UpdateGlyths()
    {
        toggleInputImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), Rewired_TodoList_Toggle);
        toggleMissionActiveGlythImage.sprite = InputGlyphs.GetGlyph(GetRewiredPlayer(), UIPlayerBasedToDoListMissionButton.Rewired_ToggleActiveAction);
    }

    /// <summary>
    /// Rebuilding immediately on reveal gives the shown layouts correct sizes in the same frame.
    /// </summary>
    void SetShowWhenVisible(bool bVisible)
    {
        if(showWhenVisible != null)
        {
            for(int i = 0; i < showWhenVisible.Length; i++)
            {
                if (showWhenVisible[i])
                {
                    showWhenVisible[i].SetActive(bVisible);
                }
            }
        }

        if(bVisible && rebuildLayoutOnVisible != null)
        {
            for(int i = 0; i < rebuildLayoutOnVisible.Length; ++i)
            {
                if (rebuildLayoutOnVisible[i])
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildLayoutOnVisible[i]);
                }
            }
        }
    }

    public bool IsTodoListShowing()
    {
        return bIsShowing;
    }

    /// <summary>
    /// Asks for the right stick's vertical axis, which the description scrolls on, only in the
    /// same state in which OnUIRightMove forwards input.
    /// </summary>
    public UIMoveDirectionHold GetHoldingRightButtonDirection()
    {
        if (description && description.IsShowing() && !description.IsAnimating())
        {
            return UIMoveDirectionHold.Vertical;
        }

        return UIMoveDirectionHold.None;
    }
}
