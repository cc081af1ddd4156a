/*
 * Starts the jelly car machine's looping sounds through the sound room manager. The control-panel
 * idle loop always starts when it is configured. The vat loop starts unless the basement mission
 * is completed or the active basement mission reports the jelly car built. An animation event sets
 * a parameter on the vat sound, and OnDestroy stops and releases whichever instances exist.
 */
using FMODUnity;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementCarMachine : MonoBehaviour
{
	[SerializeField]
	[EventRef]
	private string soundVAT = "event:/Objects/JellyManMission/Objects_JellyMission_JellyCarMachine_Vats";

	[SerializeField]
	[EventRef]
	private string controlPanelSound = "event:/Objects/JellyManMission/Objects_JellyMission_JellyCarMachine_Panel_Idle";

	[SerializeField]
	private SoundRoomData soundRoom;

	[SerializeField]
	private Transform soundTransformVAT;

	[SerializeField]
	private Transform soundTransformControlPanel;

	[SerializeField]
	[WorldMission]
	private string basementMission;

	private FMOD.Studio.EventInstance eventInstance_VAT;

	private FMOD.Studio.EventInstance eventInstance_ControlPanel;

	private void Start()
	{
		if (!string.IsNullOrEmpty(controlPanelSound) && soundTransformControlPanel)
		{
			eventInstance_ControlPanel = WobblySoundRoomManager.CreateInstance(soundRoom, controlPanelSound);
			// The position is set once at start, so the sound does not follow the transform if it
			// moves.
			eventInstance_ControlPanel.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(soundTransformControlPanel.position));
			eventInstance_ControlPanel.start();
		}
		// If the mission string does not parse, the completion check is skipped and the code falls
		// through to the active-mission check.
		if (System.Guid.TryParse(basementMission, out var basementMissionGuid))
		{
			if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(basementMissionGuid))
			{
				return;
			}
		}
		WorldMissionWobblyIslandJellyManBasement worldMissionWobblyIslandJellyManBasement = UnitySingleton<WorldMissionManager>.Instance.GetFirstActiveMissionByType<WorldMissionWobblyIslandJellyManBasement>();
		// With no active basement mission the vat sound also starts.
		if (!worldMissionWobblyIslandJellyManBasement || !worldMissionWobblyIslandJellyManBasement.IsJellyCarBuilt())
		{
			if (!string.IsNullOrEmpty(soundVAT) && soundTransformVAT)
			{
				eventInstance_VAT = WobblySoundRoomManager.CreateInstance(soundRoom, soundVAT);
				eventInstance_VAT.set3DAttributes(FMODUnity.RuntimeUtils.To3DAttributes(soundTransformVAT.position));
				eventInstance_VAT.start();
			}
		}
	}

	public void AnimationEvent_Started()
	{
		// Does nothing when the vat sound was never created, for example after the mission was
		// completed.
		if (eventInstance_VAT.isValid())
		{
			eventInstance_VAT.setParameterByName("IsJellyCarBodyBuilt", 1f);
		}
	}

	private void OnDestroy()
	{
		if (eventInstance_VAT.isValid())
		{
			eventInstance_VAT.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance_VAT);
		}
		if (eventInstance_ControlPanel.isValid())
		{
			eventInstance_ControlPanel.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
			WobblySoundRoomManager.ReleaseInstance(soundRoom, eventInstance_ControlPanel);
		}
	}
}
