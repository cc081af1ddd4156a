/*
 * While shown, it moves the ConstantEventSystem selection to a configured object and remembers the
 * old one; hiding restores that selection. The cancel handler disconnects through
 * WobblyNetworkManager and then hides.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class UINetworkJoining : UIElement
{
	[SerializeField]
	private GameObject selectedGameObject = null;

	private GameObject previousSelected;

	public override void Show()
	{
		if (IsShowing())
			return;

		previousSelected = UnitySingleton<ConstantEventSystem>.Instance.GetSelected();
		UnitySingleton<ConstantEventSystem>.Instance.SetSelected(selectedGameObject);

		base.Show();
	}

	public override void Hide()
	{
		if (!IsShowing())
			return;

		base.Hide();

		if (previousSelected)
		{
			UnitySingleton<ConstantEventSystem>.Instance.SetSelected(previousSelected);
			previousSelected = null;
		}
	}

	public void OnCancelButton_Clicked()
	{
		WobblyNetworkManager.Instance?.Disconnect();
		Hide();
	}
}
