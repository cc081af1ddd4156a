/*
 * Sets a job's icon sprite and objective text, and toggles the parent object of the objective.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentJobIconObjective : UIPlayerBasedElement
{
	[SerializeField] private Image iconImage;
	[SerializeField] private Text objectiveText;

	[SerializeField] private GameObject objectiveParent;

	public void SetJobIcon(Sprite sprite)
	{
		if(iconImage)
		{
			iconImage.sprite = sprite;
		}
	}

	public void SetTextObjectiveVisible(bool bVisible)
	{
		if(objectiveParent)
		{
			// SetActive is skipped when the state already matches, so repeated calls with the same
			// value do no work.
			if(objectiveParent.activeSelf == bVisible)
			{
				return;
			}
			objectiveParent.SetActive(bVisible);
		}
	}

	public void SetTextObjective(string objective)
	{
		if(objectiveText)
		{
			objectiveText.text = objective;
		}
	}
}
