/*
 * Animator state behaviour that tells the RockMachine among the animator's parents when certain
 * states end. Leaving ToProcessing makes the machine ready for the next ore, and leaving
 * FromProcessing ends the cart cycle and pays out a reward.
 */
using UnityEngine;

public class RockMachineAnimation : StateMachineBehaviour
{
    [SerializeField]
    private RockMachineAnimation_State animation_State;

	public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateEnter(animator, stateInfo, layerIndex);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
	{
		base.OnStateExit(animator, stateInfo, layerIndex);

        // Other state values, or a missing machine, do nothing.
        RockMachine rockMachine = animator.gameObject.GetComponentInParent<RockMachine>();
        if (rockMachine)
        {
            switch (animation_State)
            {
                case RockMachineAnimation_State.ToProcessing:
                {
                    rockMachine.OnRockMinecartStarted();
                    break;
                }
                case RockMachineAnimation_State.FromProcessing:
                {
                    rockMachine.OnRockMinecartEnded();
                    break;
                }
            }
        }
    }
}
