/*
 * Forwards dialog and control-hint requests to a mission dialog and a mission controls panel. Each
 * call does nothing when its component isn't assigned.
 */
using FMODUnity;
using UnityEngine;
using Rewired;

public class UIPlayerBasedMissionCanvas : UIPlayerBasedCanvas {
	[SerializeField]
	private UIPlayerBasedMissionDialog missionDialog;

	[SerializeField]
	private UIPlayerBasedMissionControls missionControls;

	protected override void Awake() {
		base.Awake();

		// Both panels start hidden whatever their saved state.
		missionDialog?.ForceHide();
		missionControls?.ForceHide();
	}

	public void ShowMissionDialog(MissionDialogData data, bool bShowPromptText = true) {
		if (missionDialog) {
			missionDialog.ShowMissionDialog(data, bShowPromptText);
		}
	}

	public void HideMissionDialog(float delay = 0.0f) {
		if (missionDialog) {
			missionDialog.HideMissionDialog(delay);
		}
	}

	/// <summary>
	/// Each entry is a label followed by a Rewired action name. Suffixed names such as SteerAxis:N
	/// are passed through unchanged.
	/// </summary>
	public void ShowMissionControls_Vehicle() {
		ShowMissionControls(new ControlTextData("Forward", "Acceleration:P"),
			new ControlTextData("Backward", "Acceleration:N"),
			new ControlTextData("Steer Left", "SteerAxis:N"),
			new ControlTextData("Steer Right", "SteerAxis:P"),
			new ControlTextData("Handbrake", "Handbrake"),
			new ControlTextData("Horn", "Horn"),
			new ControlTextData("Exit Vehicle", "ActionEnterExitInteract"));
	}

	public void ShowMissionControls(params ControlTextData[] textDatas) {
		if (missionControls) {
			missionControls.Show(textDatas);
		}
	}

	public void HideMissionControls() {
		if (missionControls) {
			missionControls.Hide();
		}
	}

	/// <summary>
	/// Returns false when no dialog is assigned.
	/// </summary>
	public bool HasRequestedNextMissionDialog() {
		return (missionDialog && missionDialog.HasNextRequested());
	}

    public bool IsShowingDialog() {
        return missionDialog && missionDialog.IsShowing();
    }
}
