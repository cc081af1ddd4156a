/*
 * Controls the basement door from mission state. Once the basement is unlocked, or the mission is
 * complete, the door is usable and the blocking object is hidden; otherwise the blocker is shown
 * and interaction is refused. A live unlock through onBasementUnlocked also plays a particle,
 * which the load-time path skips. Interaction also requires the tutorial to be completed.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementMissionDoor : MonoBehaviour {
    [SerializeField, WorldMission]
    private string jellyBasementMissionGUIDStr;
    [SerializeField]
    private TransitionDoorActionInteract actionInteract;
    [SerializeField]
    private GameObject hideWhenUnlocked;
    [SerializeField]
    private BaseParticle unlockedParticle;

    private System.Guid missionGuid;
    private WorldMissionWobblyIslandJellyManBasement mission;
    /// <summary>
    /// Read by IsDoorInteractable; it defaults to false, so the door stays locked until mission
    /// state says otherwise.
    /// </summary>
    private bool bDoorInteractable;

    private void Start()
    {
        // Completion is checked first, so the active-mission branch only runs for an unfinished
        // mission; a failed parse leaves the door locked.
        if (System.Guid.TryParse(jellyBasementMissionGUIDStr, out missionGuid)) {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid)) {
                OnBasementUnlockedPost();
            }
            else {
                WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGuid);
                if (activeMission) {
                    OnMissionStarted(activeMission);
                }
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGuid, OnMissionStarted);
        }

        if (actionInteract) {
            // The interact component asks this per player whether the door can be used.
            actionInteract.isInteractable.AddCallback(IsDoorInteractable);
        }
    }

    private void OnDestroy()
    {
        UnhookMissionCallbacks();

        if (UnitySingleton<WorldMissionManager>.InstanceExists) {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGuid, OnMissionStarted);
        }
    }

    private void OnMissionStarted(WorldMission mission)
    {
        this.mission = mission as WorldMissionWobblyIslandJellyManBasement;

        HookMissionCallbacks();
    }

    /// <summary>
    /// Subscribing also applies the current unlocked state immediately, covering an unlock that
    /// happened before the mission reached this component.
    /// </summary>
    private void HookMissionCallbacks()
    {
        if (mission) {
            mission.onBasementUnlocked += OnBasementUnlocked;

            if (mission.HasUnlockedBasement()) {
                OnBasementUnlockedPost();
            }
            else {
                OnNotBasementUnlocked();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission) {
            mission.onBasementUnlocked -= OnBasementUnlocked;
        }
    }

    private void OnBasementUnlockedPost()
    {
	    bDoorInteractable = true;

        if (hideWhenUnlocked) {
            hideWhenUnlocked.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Event path for an unlock as it happens, adding the particle on top of the state change.
    /// </summary>
    private void OnBasementUnlocked()
    {
        OnBasementUnlockedPost();

        if (unlockedParticle) {
            unlockedParticle.Play();
        }
    }

    private void OnNotBasementUnlocked()
    {
        bDoorInteractable = false;

        if (hideWhenUnlocked) {
            hideWhenUnlocked.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Both conditions must hold: the basement is unlocked for this mission and the tutorial is
    /// completed.
    /// </summary>
    private bool IsDoorInteractable(PlayerController playerController)
    {
        return bDoorInteractable && UnitySingleton<GameInstance>.Instance.IsTutorialCompleted();
    }
}
