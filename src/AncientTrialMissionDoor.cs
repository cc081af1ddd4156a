/*
 * Lights the trial door and lets it be used once the hat has been delivered in the ancient trials
 * mission. On Start, a completed mission counts as delivered. Otherwise the active mission is
 * hooked to its hat-delivered event, either now or when it starts, and its current state is
 * applied. The interact component asks IsDoorInteractable, which only reports the stored flag.
 * OnDestroy removes the event handler and the start callback.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AncientTrialMissionDoor : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string ancientMissionGUIDStr;

    [SerializeField]
    private TransitionDoorActionInteract actionInteract;

    [SerializeField]
    private Animator animator;

    private System.Guid ancientMissionGUID;
    private WorldMissionWobblyIslandAncientTrials mission;
    /// <summary>
    /// Set by the delivered and not-delivered handlers; it stays false until one of them runs.
    /// </summary>
    private bool bDoorInteractable;

    private void Start()
    {
        if (System.Guid.TryParse(ancientMissionGUIDStr, out ancientMissionGUID))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(ancientMissionGUID))
            {
                OnDeliveredHat();
            }
            else
            {
                WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(ancientMissionGUID);
                if (activeMission)
                {
                    OnMissionStarted(activeMission);
                }
            }

            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(ancientMissionGUID, OnMissionStarted);
        }

        if (actionInteract)
        {
            // Registered even when the GUID fails to parse; the flag then stays false and the door
            // cannot be used.
            actionInteract.isInteractable.AddCallback(IsDoorInteractable);
        }
    }

    private void OnDestroy()
    {
        UnhookMissionCallbacks();
        // The start callback is removed only while the manager instance still exists.
        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(ancientMissionGUID, OnMissionStarted);
        }
    }

    private void OnMissionStarted(WorldMission mission)
    {
        this.mission = mission as WorldMissionWobblyIslandAncientTrials;
        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onDeliveredHat += OnDeliveredHat;

            if (mission.HasDeliveredHat())
            {
                OnDeliveredHat();
            }
            else
            {
                OnNotDeliveredHat();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onDeliveredHat -= OnDeliveredHat;
        }
    }

    private void OnDeliveredHat()
    {
        bDoorInteractable = true;

        if (animator)
        {
            // The animator's "bLit" parameter drives the lit or dark look of the door, matching
            // the interactable flag.
            animator.SetBool("bLit", true);
        }
    }

    private void OnNotDeliveredHat()
    {
        bDoorInteractable = false;

        if (animator)
        {
            animator.SetBool("bLit", false);
        }
    }

    private bool IsDoorInteractable(PlayerController playerController)
    {
        return bDoorInteractable;
    }
}
