/*
 * Moves the main menu camera between menu views by setting the bPlay, bArcade and bCustomize bools
 * on its Animator. The arcade and customize views first call the play or main view, so the other
 * flags start from a known state before their own flag is set.
 */
using UnityEngine;

using Modding;

[DisallowMultipleComponent]
[RequireComponent(typeof(Animator))]
public class MainMenuCamera : GameplayCamera
{
    Animator animator;

    protected override void Awake()
    {
        base.Awake();
        // Caches the Animator that the RequireComponent attribute adds; each GoTo method returns
        // early if it is missing.
        animator = GetComponent<Animator>();
    }

    public void GoToPlay()
    {
        if (!animator)
        {
            return;
        }
        animator.SetBool("bPlay", true);
        animator.SetBool("bArcade", false);
    }

    public void GoToMain()
    {
        if (!animator)
        {
            return;
        }
        animator.SetBool("bPlay", false);
        animator.SetBool("bArcade", false);
        animator.SetBool("bCustomize", false);
    }

    public void GoToArcade()
    {
        if (!animator)
        {
            return;
        }
        GoToPlay();
        animator.SetBool("bArcade", true);
    }

    public void GoToCustomize()
    {
        if (!animator)
        {
            return;
        }
        GoToMain();
        animator.SetBool("bCustomize", true);
    }
    public Camera GetCamera()
    {
        return camera;
    }
}
