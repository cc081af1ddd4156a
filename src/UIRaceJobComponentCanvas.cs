using UnityEngine;

/// <summary>
/// Holds the race countdown and hides it on Awake until a race starts it.
/// </summary>
public class UIRaceJobComponentCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private UIRaceJobComponentJobStartCountdown startCountdown;

	protected override void Awake()
	{
		base.Awake();

		startCountdown?.ForceHide();
	}

	public UIRaceJobComponentJobStartCountdown GetStartCountdown()
	{
		return startCountdown;
	}
}
