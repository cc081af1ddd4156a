/*
 * Shows or hides the join-failure panel by toggling its GameObject; the OK handler hides it.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UINetworkFailedToJoin : UIElement
{
	public override void Show()
	{
		if (!IsShowing())
		{
			gameObject.SetActive(true);
		}
	}

	public override void Hide()
	{
		if (IsShowing())
		{
			gameObject.SetActive(false);
		}
	}

	public void OnOkButton_Clicked()
	{
		Hide();
	}
}
