/*
 * One cutscene page whose Next fires the animator trigger "tNext"; the required Animator on the
 * same object is fetched in Awake.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class UIMissionCutscenePage : UIElement
{
    private Animator animator;
    protected override void Awake()
    {
        base.Awake();
        animator = GetComponent<Animator>();
    }

    public void Next()
    {
        if (animator)
        {
            animator.SetTrigger("tNext");
        }
    }
}
