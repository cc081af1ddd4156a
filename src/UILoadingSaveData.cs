using UnityEngine;

/// <summary>
/// Pauses input when we are loading save data.
/// </summary>
public class UILoadingSaveData : UIElement
{
	public override void Show()
	{
		if (IsShowing())
			return;

		base.Show();

		// Need this ref to cancel pausing and unpaused if we destroy the object.
		UnitySingleton<ConstantEventSystem>.Instance.LockInput(this);
	}

	public override void Hide()
	{
		if (!IsShowing())
			return;

		base.Hide();

		// Avoids creating the singleton again while shutting down, when it may already be gone.
		if (UnitySingleton<ConstantEventSystem>.InstanceExists)
		{
			UnitySingleton<ConstantEventSystem>.Instance.UnlockInput(this);
		}
	}
}
