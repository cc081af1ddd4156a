/*
 * Mirrors a dance job's state into the player's UI through a success slider and Animator
 * parameters for a wrong-move trigger and a doing-well flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIDiscoJob : UIPlayerBasedCanvas
{
	[SerializeField] private Slider slider;
	[SerializeField] private Animator animator;

	public void SetDiscoSuccessValue(float value)
	{
		if(slider)
		{
			slider.value = value;
		}
	}

	public void TriggerWrongMove()
	{
		if(animator)
		{
			animator.SetTrigger("tWrongMove");
		}
	}

	public void SetDoingWell(bool bDoingWell)
	{
		if(animator)
		{
			animator.SetBool("bDoingWell", bDoingWell);
		}
	}
}
