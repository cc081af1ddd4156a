using HawkNetworking;
using UnityEngine;
using UnityEngine.Playables;

/// <summary>
/// Keeps the NPC's animator enabled and its state preserved when it is deactivated
/// </summary>
[DisallowMultipleComponent]
public class NPCWobblyEnableAnimator : MonoBehaviour
{
    /// <summary>
    /// Start
    /// </summary>
    private void Start()
    {
        // Runs through PerFrameManager rather than directly in Start, which is why Action
        // re-checks that the component still exists.
        PerFrameManager.Run(Action);
    }


    /// <summary>
    /// Sets it to keep the state when the animator is deactivated
    /// </summary>
    private void Action()
    {
        // Sigh Unity null references
        if (!this) return;

        Animator animator = GetComponent<Animator>();
        if (animator)
        {
            // Keeps the controller state across disable and re-enable. The animator is then forced
            // on in case it was disabled.
            animator.keepAnimatorControllerStateOnDisable = true;

            // To be safe force enable the animator
            animator.enabled = true;
        }
    }
}
