/*
 * Shows a job icon and a timer string in legacy UI Text; the caller formats the string.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIJobComponentJobStopwatch : UIPlayerBasedElement
{
	[SerializeField] private Image jobIcon;
	[SerializeField] private Text timerText;

	public void SetJobIcon(Sprite icon)
	{
		if(jobIcon)
		{
			jobIcon.sprite = icon;
		}
	}

	public void SetTimerText(string text)
	{
		if(timerText)
		{
			timerText.text = text;
		}
	}
}
