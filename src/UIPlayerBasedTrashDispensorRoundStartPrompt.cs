/*
 * Round-start prompt that shows with text supplied by the caller and hides through its Animator.
 */
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent, RequireComponent(typeof(Animator))]
public class UIPlayerBasedTrashDispensorRoundStartPrompt : UIPlayerBasedElement
{
    [SerializeField]
    private Text text;

    private Animator animator;

    protected override void Awake()
    {
        base.Awake();

        animator = GetComponent<Animator>();
    }

    public void Show(string promptText)
    {
        // The base Show runs first, and the prompt text is set after it.
        Show();

        if (text)
        {
            text.text = promptText;
        }
    }

    public override void Hide()
    {
        // Hiding a prompt that is not showing does nothing, so the tHide trigger is not fired
        // again.
        if (!IsShowing())
        {
            return;
        }

        // With an Animator, hiding only sets the tHide trigger and base.Hide is not called here.
        // Without one, the element hides directly.
        if (animator)
        {
            animator.SetTrigger("tHide");
        }
        else
        {
            base.Hide();
        }
    }
}
