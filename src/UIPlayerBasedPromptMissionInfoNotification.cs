/*
 * Timed notification for a mission. Show(missionInfo) shows the element, fires the animator's Show
 * trigger and schedules a hide after ShowTime, then sets the title and description texts. Hide
 * only fires the animator's Hide trigger.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UIPlayerBasedPromptMissionInfoNotification : UIPlayerBasedElement
{
    private const float ShowTime = 3.0f;

    [SerializeField]
    private TextMeshProUGUI missionTitleText;

    [SerializeField]
    private TextMeshProUGUI missionDescriptionText;

    private Animator animator;

    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    /// <summary>
    /// Shows first, then fills the texts in the same call.
    /// </summary>
    public void Show(WorldMissionInfo missionInfo)
    {
        Show();
        if (missionTitleText)
        {
            missionTitleText.text = missionInfo.GetMissionTitle();
        }

        if (missionDescriptionText)
        {
            missionDescriptionText.text = missionInfo.GetMissionDescription();
        }

    }

    public override void Show()
    {
        base.Show();
        if (animator)
        {
            animator.SetTrigger("Show");
        }

        // Schedules the base delayed hide using ShowTime, 3.0.
        Hide(ShowTime);
    }

    /// <summary>
    /// Does not call base.Hide; hiding here means only the animator's Hide trigger.
    /// </summary>
    public override void Hide()
    {
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }
}
