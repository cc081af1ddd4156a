/*
 * Marks a pet as flourishing while this animator state plays. It calls
 * AnimationState_SetFlourishing with true on entry and false on exit on the PetMovement found on
 * the animator's object or a parent. Either call is skipped when no PetMovement is found.
 */
using UnityEngine;

public class PetFlourishAnimationState : StateMachineBehaviour
{
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateEnter(animator, stateInfo, layerIndex);

        PetMovement petMovement = animator.gameObject.GetComponentElseParent<PetMovement>();
        if(petMovement)
        {
            petMovement.AnimationState_SetFlourishing(true);
        }
    }

    override public void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        base.OnStateExit(animator, stateInfo, layerIndex);

        PetMovement petMovement = animator.gameObject.GetComponentElseParent<PetMovement>();
        if (petMovement)
        {
            petMovement.AnimationState_SetFlourishing(false);
        }
    }
}
