using System;
using UnityEngine;

public class UIPlayerBasedJobCanvas : UIPlayerBasedCanvas
{
	[SerializeField] private UIJobComponentCanvas uIJobComponentCanvas			= null;
	[SerializeField] private UIRaceJobComponentCanvas uiRaceJobComponentCanvas	= null;
	[SerializeField] private UIJobInfo uIJobInfo = null;
	[SerializeField] private UIJobRequestQuit uIJobRequestQuit = null;

	/// <summary>
	/// The component canvases are forced visible, but the offer and quit dialogs start hidden.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();

		uIJobComponentCanvas?.ForceShow();

		uiRaceJobComponentCanvas?.ForceShow();

		ForceHideAllJobUI();
	}

	public void ShowJobInfoUI(JobDispensorBehaviour jobDispensor, Action<PlayerController> acceptJobAction, Action<PlayerController> declineJobAction)
	{
		if(uIJobInfo)
		{
			// The container is shown before the sheet; otherwise the sheet's animation would start
			// under a hidden parent.
			uIJobInfo.Show();
			uIJobInfo.ShowJobInfo(jobDispensor, acceptJobAction, declineJobAction);
		}
	}

	public void HideJobInfoUI()
	{
		if(uIJobInfo)
			uIJobInfo.HideJobInfo();
	}

	public void ShowJobRequestQuit(Action<PlayerController> onYesClicked, Action<PlayerController> onNoClicked)
	{
		if(uIJobRequestQuit)
			uIJobRequestQuit.Show(onYesClicked, onNoClicked);
	}

	public void HideJobRequestQuit()
	{
		if(uIJobRequestQuit)
			uIJobRequestQuit.Hide();
	}

	public void ForceHideAllJobUI()
	{
		HideJobInfoUI();
		HideJobRequestQuit();
	}

	public UIJobComponentCanvas GetUIJobComponentCanvas()
	{
		return uIJobComponentCanvas;
	}

	public UIRaceJobComponentCanvas GetUIRaceJobComponentCanvas()
	{
		return uiRaceJobComponentCanvas;
	}

	public UIJobInfo GetUIJobInfo()
	{
		return uIJobInfo;
	}
}
