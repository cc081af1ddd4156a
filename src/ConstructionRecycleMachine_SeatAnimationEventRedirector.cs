/*
 * Forwards seat animation events received on this object to the nearest ConstructionRecycleMachine
 * among its parents. It looks the machine up on every event, and an event with no such parent does
 * nothing.
 */
using UnityEngine;

public class ConstructionRecycleMachine_SeatAnimationEventRedirector : MonoBehaviour
{
	public void AnimationEvent_FinishedSeatMovement()
	{
		ConstructionRecycleMachine recycleMachine = GetComponentInParent<ConstructionRecycleMachine>();
		if (recycleMachine)
		{
			recycleMachine.AnimationEvent_FinishedSeatMovement();
		}
	}

	public void AnimationEvent_ZoomOutCamera()
	{
		ConstructionRecycleMachine recycleMachine = GetComponentInParent<ConstructionRecycleMachine>();
		if (recycleMachine)
		{
			recycleMachine.AnimationEvent_ZoomOutCamera();
		}
	}

	public void AnimationEvent_ZoomInCamera()
	{
		ConstructionRecycleMachine recycleMachine = GetComponentInParent<ConstructionRecycleMachine>();
		if (recycleMachine)
		{
			recycleMachine.AnimationEvent_ZoomInCamera();
		}
	}
}
