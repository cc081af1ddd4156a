/*
 * Runs the side panel that describes one mission. It slides open by animating its width from zero
 * to its scene width, and fills in the title, the description, one row per task and an optional
 * view-on-map button. showHideCoroutine is non-null while an open or close animation runs;
 * IsAnimating reports this, and the to-do list waits on it. bShowing turns true when the open
 * animation starts and false when the close starts, so repeated show or hide calls are ignored.
 * The view-on-map button closes the owning list and moves the map to the mission's first globally
 * visible minimap icon.
 */
using FMODUnity;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPlayerBasedToDoListDescription : UIPlayerBasedElement
{
    /// <summary>
    /// Children hidden while the width animates, and shown again once the panel is fully open.
    /// </summary>
    [SerializeField]
    private GameObject[] hideWhenAnimating;

    [SerializeField]
    private TMPro.TextMeshProUGUI missionTitleText;

    [SerializeField]
    private TMPro.TextMeshProUGUI missionDescriptionText;

    /// <summary>
    /// Layouts force-rebuilt once the open animation finishes, so they size against the full width.
    /// </summary>
    [SerializeField]
    private RectTransform[] forceRebuildLayouts;

    [SerializeField]
    private UIPlayerBasedToDoListMissionTask missionTaskPrefab;

    [SerializeField]
    private RectTransform content;

    [SerializeField]
    private Button viewOnMapButton;

    [SerializeField]
    private ScrollRect scroll;

    [SerializeField, EventRef]
    private string openSound;

    [SerializeField, EventRef]
    private string closeSound;

    List<UIPlayerBasedToDoListMissionTask> missionTasks = new List<UIPlayerBasedToDoListMissionTask>();
    /// <summary>
    /// Reused buffer for the shown mission's tasks, cleared before each fill.
    /// </summary>
    List<WorldMissionTask> cacheTasks = new List<WorldMissionTask>();

    protected override void Awake()
    {
        base.Awake();
        rectTransform = GetComponent<RectTransform>();
        // The width set in the scene becomes the target that every show animation grows to.
        openWidth = rectTransform.sizeDelta.x;

        viewOnMapButton.onClick.AddListener(OnViewOnMapButtonClicked);

        Hide();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // A coroutine stopped by deactivation never reaches the line that clears
        // showHideCoroutine. It is cleared here because otherwise IsAnimating would stay true, and
        // the list's WaitUntil calls would never finish.
        showHideCoroutine = null;
        bShowing = false;
        ForceHide();
    }

    RectTransform rectTransform;
    Coroutine showHideCoroutine;
    float openWidth;
    /// <summary>
    /// First globally visible minimap icon of the shown mission; null hides the view-on-map button.
    /// </summary>
    MinimapIcon viewOnMapIcon;

    /// <summary>
    /// The list that last asked to show this description; the view-on-map button uses it.
    /// </summary>
    UIPlayerBasedToDoList todoList;
    bool bShowing = false;

    /// <summary>
    /// Does nothing while the panel is already open or opening, so changing missions needs a hide
    /// first, which the to-do list stages. The content is filled right away while the width
    /// animation runs.
    /// </summary>
    public void ShowDescription(UIPlayerBasedToDoList todoList, UIPlayerBasedToDoListMissionButton missionButton)
    {
        if(bShowing)
        {
            return;
        }

        this.todoList = todoList;

        if(!IsShowing())
        {
            Show();

            if (showHideCoroutine != null)
            {
                StopCoroutine(showHideCoroutine);
            }

            showHideCoroutine = StartCoroutine(ShowDescription_Animation());
        }

        viewOnMapIcon = null;
        if (missionButton)
        {
            WorldMission mission = missionButton.GetWorldMission();
            if(mission)
            {
                PopulateMissionTasks(mission);

                //check for minimap icon
                MinimapIcon[] icons = mission.GetComponentsInChildren<MinimapIcon>();
                foreach(MinimapIcon icon in icons)
                {
                    if(icon && icon.IsGlobalVisible())
                    {
                        viewOnMapIcon = icon;
                        break;
                    }
                }

                if(viewOnMapIcon)
                {
                    viewOnMapButton.gameObject.SetActive(true);
                    Button missionButtonRef = missionButton.GetButton();

                    Navigation viewOnMapButtonNav = viewOnMapButton.navigation;
                    // Left and right both lead between this button and the mission button, so a
                    // controller can move across between the two.
                    viewOnMapButtonNav.selectOnLeft = missionButtonRef;
                    viewOnMapButtonNav.selectOnRight = missionButtonRef;
                    viewOnMapButton.navigation = viewOnMapButtonNav;

                    Navigation missionButtonNav = missionButtonRef.navigation;
                    missionButtonNav.selectOnLeft = viewOnMapButton;
                    missionButtonNav.selectOnRight = viewOnMapButton;
                    missionButtonRef.navigation = missionButtonNav;
                }
                else
                {
                    viewOnMapButton.gameObject.SetActive(false);
                }

                WorldMissionInfo missionInfo = mission.GetWorldMissionInfo();
                if (missionInfo != null)
                {
                    if(missionTitleText)
                    {
                        missionTitleText.text = missionInfo.GetMissionTitle();
                    }

                    if(missionDescriptionText)
                    {
                        missionDescriptionText.text = missionInfo.GetMissionDescription();
                    }
                }
            }
            else
            {
                // A button with no mission closes the description instead.
                HideDescription(todoList);
            }
        }
    }

    public void HideDescription(UIPlayerBasedToDoList toDoList)
    {
        // Ignored unless the panel is shown and not already closing.
        if (!IsShowing() || !bShowing)
        {
            return;
        }

        if (showHideCoroutine != null)
        {
            StopCoroutine(showHideCoroutine);
        }

        showHideCoroutine = StartCoroutine(HideDescription_Animation());
    }
    
    public void OnUIRightMove(AxisEventData axisEvent)
    {
        if (scroll)
        {
            // Moves the normalized scroll position by stick input, scaled by frame time and the
            // ScrollRect's sensitivity, then clamps it to 0 to 1. With y at 1, a sensitivity of 10
            // and a 0.016-second frame, it moves by 0.0032 of the range.
            float verticalNormal = (scroll.verticalNormalizedPosition + (axisEvent.moveVector.y * Time.deltaTime * scroll.scrollSensitivity * 0.02f));
            verticalNormal = Mathf.Clamp01(verticalNormal);
            scroll.verticalNormalizedPosition = verticalNormal;
        }
    }

    void ClearMissionTasks()
    {
        foreach(UIPlayerBasedToDoListMissionTask task in missionTasks)
        {
            if(task)
            {
                Destroy(task.gameObject);
            }
        }

        missionTasks.Clear();
    }

    /// <summary>
    /// Rows are created under content in the order the mission lists its tasks, skipping null
    /// entries.
    /// </summary>
    void PopulateMissionTasks(WorldMission worldMission)
    {
        ClearMissionTasks();

        if(worldMission)
        {
            cacheTasks.Clear();
            worldMission.GetMissionTasks(cacheTasks);

            foreach (WorldMissionTask task in cacheTasks)
            {
                if (task == null)
                {
                    continue;
                }

                UIPlayerBasedToDoListMissionTask missionTask = Instantiate(missionTaskPrefab, content, false);
                if (missionTask)
                {
                    missionTask.Setup(task);
                    missionTasks.Add(missionTask);
                }
            }
        }
    }

    void OnViewOnMapButtonClicked()
    {
        if(viewOnMapButton && todoList)
        {
            PlayerBasedUI playerBasedUI = todoList.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                UIPlayerBasedMapCanvas mapCanvas = playerBasedUI.GetMapCanvas();
                if(mapCanvas && viewOnMapIcon)
                {
                    // Hides the list with its animation, then pans the map canvas to the icon's
                    // world position.
                    todoList.HideTodoList();
                    mapCanvas.AnimateMove(viewOnMapIcon.transform.position);
                }
            }
        }
    }

    /// <summary>
    /// Hides the animated children, grows the width from zero to openWidth over 0.2 seconds, then
    /// reveals the children and rebuilds the layouts; Lerp clamps the last step to exactly
    /// openWidth. bShowing is set before the first yield, so it is already true when StartCoroutine
    /// returns in ShowDescription.
    /// </summary>
    IEnumerator ShowDescription_Animation()
    {
        float from = 0f;
        float to = openWidth;

        float t_time = Time.time;
        float alpha = 0f;
        Vector2 sizeDelta = rectTransform.sizeDelta;
        sizeDelta.x = from;
        rectTransform.sizeDelta = sizeDelta;
        bShowing = true;

        //Open
        if(!string.IsNullOrEmpty(openSound))
        {
            RuntimeManager.PlayOneShot(openSound);
        }

        SetHideWhenAnimating_Visible(false);
        while (alpha <= 1f)
        {
            yield return null;
            alpha = (Time.time - t_time) / 0.2f;

            sizeDelta = rectTransform.sizeDelta;
            sizeDelta.x = Mathf.Lerp(from, to, alpha);
            rectTransform.sizeDelta = sizeDelta;
        }
        SetHideWhenAnimating_Visible(true);

        //Force rebuild graph layout
        for (int i = 0; i < forceRebuildLayouts.Length; ++i)
        {
            if (forceRebuildLayouts[i])
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(forceRebuildLayouts[i]);
            }
        }

        if(scroll)
        {
            scroll.normalizedPosition = new Vector2(0f, 0f);
        }

        // Clearing the handle marks the animation as finished for IsAnimating.
        showHideCoroutine = null;
    }

    IEnumerator HideDescription_Animation()
    {
        // bShowing clears before the first frame, so a further HideDescription is ignored; the
        // panel is hidden only after the width reaches zero.
        bShowing = false;
        float from = openWidth;
        float to = 0f;

        float t_time = Time.time;
        float alpha = 0f;

        //Close
        if (!string.IsNullOrEmpty(closeSound))
        {
            RuntimeManager.PlayOneShot(closeSound);
        }

        Vector2 sizeDelta = rectTransform.sizeDelta;
        sizeDelta.x = from;
        rectTransform.sizeDelta = sizeDelta;
        SetHideWhenAnimating_Visible(false);
        while (alpha <= 1f)
        {
            yield return null;
            alpha = (Time.time - t_time) / 0.2f;

            sizeDelta = rectTransform.sizeDelta;
            sizeDelta.x = Mathf.Lerp(from, to, alpha);
            rectTransform.sizeDelta = sizeDelta;
        }
        Hide();
        showHideCoroutine = null;
    }

    void SetHideWhenAnimating_Visible(bool bVisible)
    {
        if (hideWhenAnimating != null)
        {
            for (int i = 0; i < hideWhenAnimating.Length; i++)
            {
                hideWhenAnimating[i].SetActive(bVisible);
            }
        }
    }

    public bool IsAnimating()
    {
        return showHideCoroutine != null;
    }
}
