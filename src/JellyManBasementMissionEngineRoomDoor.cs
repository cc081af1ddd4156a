/*
 * Drives the engine room door's lock state from the jelly basement mission: the door can be used,
 * and its light shows the unlocked material, only once all wheels are placed. On start it parses
 * the mission GUID. If the mission is already completed it unlocks at once; otherwise it adopts
 * the active mission and registers a start callback for a mission that begins later. Adopting a
 * mission subscribes to its all-wheels-placed dialog event, which plays a beep and unlocks the
 * door, and OnDestroy removes both subscriptions. The interact action polls IsDoorInteractable,
 * which returns the shared flag.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementMissionEngineRoomDoor : MonoBehaviour
{
    [SerializeField]
    [WorldMission]
    private string jellyBasementMissionGUIDStr;

    [SerializeField]
    private TransitionDoorActionInteract actionInteract;

    [SerializeField]
    private Renderer lightRenderer;

    [SerializeField]
    private int lightMaterialIndex;

    [SerializeField]
    private Material lightUnlockedMaterial;

    [SerializeField]
    private Material lightLockedMaterial;

    [SerializeField]
    [FMODUnity.EventRef]
    private string unlockedSound = "event:/Objects/JellyManMission/Objects_JellyMission_EngineRoomDoor_OpenBeep";
    
    private Guid missionGuid;

    private WorldMissionWobblyIslandJellyManBasement mission;

    /// <summary>
    /// Read by IsDoorInteractable and written only by OnPlacedAllWheels (true) and
    /// OnNotPlacedAllWheels (false). It starts false, so the door stays locked if the GUID fails to
    /// parse.
    /// </summary>
    private bool bDoorInteractable;
    
    private void Start()
    {
        if (Guid.TryParse(jellyBasementMissionGUIDStr, out missionGuid))
        {
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGuid))
            {
                OnPlacedAllWheels();
            }
            else
            {
                WorldMission activeMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGuid);
                if (activeMission)
                {
                    OnMissionStarted(activeMission);
                }
            }
            
            // Registered after the immediate checks so that a mission starting later is still
            // picked up, using the same handler as the already-active case.
            UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGuid, OnMissionStarted);
        }

        if (actionInteract)
        {
            actionInteract.isInteractable.AddCallback(IsDoorInteractable);
        }
    }

    private void OnDestroy()
    {
        UnhookMissionCallbacks();

        if (UnitySingleton<WorldMissionManager>.InstanceExists)
        {
            UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGuid, OnMissionStarted);
        }
    }

    private void OnMissionStarted(WorldMission mission)
    {
        this.mission = mission as WorldMissionWobblyIslandJellyManBasement;
        HookMissionCallbacks();
    }

    private void HookMissionCallbacks()
    {
        if (mission)
        {
            mission.onPlacedAllWheelsDialogPlayed += OnPlacedAllWheelsDialogPlayed;

            // Brings the door in line with progress made before the hook, without the beep, which
            // only the dialog event plays.
            if (mission.HasPlacedAllWheels())
            {
                OnPlacedAllWheels();
            }
            else
            {
                OnNotPlacedAllWheels();
            }
        }
    }

    private void UnhookMissionCallbacks()
    {
        if (mission)
        {
            mission.onPlacedAllWheelsDialogPlayed -= OnPlacedAllWheelsDialogPlayed;
        }
    }

    private void OnPlacedAllWheelsDialogPlayed()
    {
        if (!string.IsNullOrEmpty(unlockedSound))
        {
            FMODUnity.RuntimeManager.PlayOneShot(unlockedSound, transform.position);
        }

        OnPlacedAllWheels();
    }

    private void OnPlacedAllWheels()
    {
        bDoorInteractable = true;

        if (lightRenderer)
        {
            Material[] sharedMaterials = lightRenderer.sharedMaterials;
            // sharedMaterials returns a copy of the array, so the slot is changed on the copy and
            // the whole array is assigned back. lightMaterialIndex must be within the renderer's
            // material count.
            sharedMaterials[lightMaterialIndex] = lightUnlockedMaterial;
            lightRenderer.sharedMaterials = sharedMaterials;
        }
    }

    private void OnNotPlacedAllWheels()
    {
        bDoorInteractable = false;

        if (lightRenderer)
        {
            Material[] sharedMaterials = lightRenderer.sharedMaterials;
            sharedMaterials[lightMaterialIndex] = lightLockedMaterial;
            lightRenderer.sharedMaterials = sharedMaterials;
        }
    }
    
    private bool IsDoorInteractable(PlayerController playerController)
    {
        return bDoorInteractable;
    }
}
