/*
 * One row in the to-do list. Setup binds it once to a mission and the owning list, writes the
 * title with strikethrough when the mission is complete, and syncs the active marker with the
 * mission's per-player to-do flag. A right-click toggles that flag, and so does the Rewired toggle
 * action polled in Update while the row is marked selected. A left click raises onButtonPressed
 * with the row and its mission.
 */
using FMODUnity;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPlayerBasedToDoListMissionButton : UIElement {
	public delegate void OnToDoListMissionButtonPressed(UIPlayerBasedToDoListMissionButton missionButton, WorldMission mission);

	public OnToDoListMissionButtonPressed onButtonPressed;

	[SerializeField]
	private Button button;

	[SerializeField]
	private Image activeTodoImage;

	[SerializeField]
	private TextMeshProUGUI titleText;

	[SerializeField]
	private RectTransform rebuildLayoutOnToDoChanged;

	[SerializeField, EventRef]
	private string toggleTodoSound;

	private WorldMission worldMission;

	private UIPlayerBasedToDoList toDoList;

	private Player player;

	public static string Rewired_ToggleActiveAction = "UIToDoListMissionActiveToggle";
	private int rewired_ToggleActiveActionid;

	private bool bToDoSelected;

	protected override void Awake() {
		base.Awake();

		button.onClick.AddListener(OnButtonClicked);
	}

	private void Update() {
		// The action id and player are set in Setup, so nothing is polled before it.
		if (player != null && bToDoSelected && player.GetButtonDown(rewired_ToggleActiveActionid)) ToggleActive();
	}

	public void Setup(WorldMission mission, UIPlayerBasedToDoList toDoList) {
		// Binds only once; later calls are ignored.
		if (this.toDoList) return;

		player = toDoList.GetRewiredPlayer();
		// Resolved once here so Update can poll the action by id each frame.
		rewired_ToggleActiveActionid = ReInput.mapping.GetActionId(Rewired_ToggleActiveAction);

		this.toDoList = toDoList;
		worldMission = mission;

		if (worldMission) {
			bool bCompleted = worldMission.IsCompleted();

			WorldMissionInfo infoData = mission.GetWorldMissionInfo();
			if (infoData != null && titleText) {
				titleText.text = infoData.GetMissionTitle();

				// Bit operations add or remove only strikethrough and keep the text's other font
				// styles.
				if (bCompleted)
					titleText.fontStyle |= FontStyles.Strikethrough;
				else 
					titleText.fontStyle &= ~FontStyles.Strikethrough;
			}

			// The component is added if the button lacks one. The early return in Setup keeps the
			// listener from being added twice.
			UIButtonExtraClickEvents clickEvents = button.gameObject.GetOrAddComponent<UIButtonExtraClickEvents>();
			if (clickEvents) {
				clickEvents.onRightClick.AddListener(OnRightClickedButton);
			}

			// No need to show if it has already been completed
			if (bCompleted) {
				// This also writes false into the mission's per-player flag.
				SetMissionTodoActive(false, false); // Disable automatically if it's completed
				return;
			}

			if (toDoList) {
				PlayerController playerController = toDoList.GetPlayerController();
				bool bActive = mission.IsMissionTodoActive(playerController);
				// Syncs silently at setup; sounds play only when the player toggles.
				SetMissionTodoActive(bActive, false);
			}
		}
	}

	private void OnRightClickedButton(UIButtonExtraClickEvents clickEvents) {
		ToggleActive();
	}

	/// <summary>
	/// Reads the current flag from the mission rather than from the marker. Completed missions
	/// can't be toggled.
	/// </summary>
	private void ToggleActive(bool bPlaySound = true) {
		if (worldMission && toDoList) {
			if (worldMission.IsCompleted()) return;

			bool bActive = worldMission.IsMissionTodoActive(toDoList.GetPlayerController());
			worldMission.SetMissionTodoActive(toDoList.GetPlayerController(), !bActive);
			OnMissionTodoActiveUpdatd(!bActive, bPlaySound);
		}
	}

	private void SetMissionTodoActive(bool bActive, bool bPlaySound = true) {
		if (worldMission && toDoList) {
			worldMission.SetMissionTodoActive(toDoList.GetPlayerController(), bActive);
			OnMissionTodoActiveUpdatd(bActive, bPlaySound);
		}
	}

	private void OnMissionTodoActiveUpdatd(bool bActive, bool bPlaySound = true) {
		if (activeTodoImage) {
			activeTodoImage.gameObject.SetActive(bActive);
		}

		if (rebuildLayoutOnToDoChanged) {
			LayoutRebuilder.ForceRebuildLayoutImmediate(rebuildLayoutOnToDoChanged);
		}

		if (bPlaySound) {
			if (!string.IsNullOrEmpty(toggleTodoSound)) {
				RuntimeManager.PlayOneShot(toggleTodoSound);
			}
		}
	}

	private void OnButtonClicked() {
		onButtonPressed?.Invoke(this, worldMission);
	}

	/// <summary>
	/// Sets the button's selected look through OnSelect and OnDeselect, and gates the toggle action
	/// polled in Update.
	/// </summary>
	public void SetToDoSelected(bool bToDoSelected) {
		this.bToDoSelected = bToDoSelected;

		if (button) {
			if (bToDoSelected) {
				button.OnSelect(new BaseEventData(EventSystem.current));
			} else {
				button.OnDeselect(new BaseEventData(EventSystem.current));
			}
		}
	}

	public Button GetButton() {
		return button;
	}

	public WorldMission GetWorldMission() {
		return worldMission;
	}
}
