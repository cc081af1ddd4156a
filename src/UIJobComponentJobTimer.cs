/*
 * Writes a caller-formatted timer string into a TextMeshPro label.
 */
using TMPro;
using UnityEngine;

public class UIJobComponentJobTimer : UIPlayerBasedElement
{
	[SerializeField] private TextMeshProUGUI timerText;

	public void SetTimerText(string text)
	{
		if(timerText)
		{
			timerText.text = text;
		}
	}
}
