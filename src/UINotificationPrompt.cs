/*
 * A notification element whose appearance is driven by the Animator's Show and Hide triggers. Show
 * makes it visible at once with ForceShow and then fires Show. Hide only fires the Hide trigger
 * and calls neither base.Hide nor ForceHide. ShowPrompt sets the text only when the prompt is not
 * already showing, so a prompt on screen keeps its current text.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Animator))]
public class UINotificationPrompt : UIElement
{
    [SerializeField] private Text text;

    private Animator animator;


    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    public void ShowPrompt(string text)
    {
        if (IsShowing())
        {
            return;
        }

        SetText(text);
        Show();
    }

    public override void Show()
    {
        if (IsShowing())
        {
            return;
        }

        ForceShow();
        if (animator)
        {
            animator.SetTrigger("Show");
        }
    }

    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        if (animator)
        {
            animator.SetTrigger("Hide");
        }
    }

    private void SetText(string value)
    {
        if (text)
        {
            text.text = value;
        }
    }

    private bool IsAnimating()
    {
        if (animator)
        {
            return animator.GetCurrentAnimatorStateInfo(0).length > animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
        }

        return false;
    }
}
