using UnityEngine;

/// <summary>
/// Sits on the animated seat object and forwards animation events to the ConstructionRecycleMachine
/// above it, doing nothing when there is none.
/// </summary>
public class ConstructionRecycleMachine_SeatAnimationEventRedirector : MonoBehaviour
{
	public void AnimationEvent_FinishedSeatMovement()
	{
		ConstructionRecycleMachine componentInParent = GetComponentInParent<ConstructionRecycleMachine>();
		if ((bool)componentInParent)
		{
			componentInParent.AnimationEvent_FinishedSeatMovement();
		}
	}

	public void AnimationEvent_ZoomOutCamera()
	{
		ConstructionRecycleMachine componentInParent = GetComponentInParent<ConstructionRecycleMachine>();
		if ((bool)componentInParent)
		{
			componentInParent.AnimationEvent_ZoomOutCamera();
		}
	}

	public void AnimationEvent_ZoomInCamera()
	{
		ConstructionRecycleMachine componentInParent = GetComponentInParent<ConstructionRecycleMachine>();
		if ((bool)componentInParent)
		{
			componentInParent.AnimationEvent_ZoomInCamera();
		}
	}
}
