/*
 * Plays a timed notification. Show raises the animator's Show trigger and passes ShowTime, 3
 * seconds, to the inherited Hide overload; Hide itself only raises the Hide trigger.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedPromptSimpleNotification : UIElement
{
    const float ShowTime = 3.0f;

    private Animator animator = null;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
        if (animator)
        {
            animator.keepAnimatorControllerStateOnDisable = true;
        }
    }

    public override void Show()
    {
        base.Show();

        if (animator)
        {
            animator.SetTrigger("Show");
        }

        Hide(ShowTime);
    }

    public override void Hide()
    {
        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }
}
