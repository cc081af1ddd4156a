/*
 * Records that the local player has seen the pet shop. When that player enters the referenced
 * interaction and the GUID parses, it sets SeenPetShop on the active mission if the mission is the
 * expected type.
 */
using System;
using UnityEngine;

[DisallowMultipleComponent]
public class UnspeakablePetMissionPetShop : MonoBehaviour
{
    [SerializeField]
    private ActionEnterExitInteract actionInteract;

    [SerializeField]
    [WorldMission]
    private string worldMissionGUIDStr;

    private void Start()
    {
        actionInteract.onPlayerEntered += OnPlayerEntered;
    }

    private void OnPlayerEntered(PlayerController controller)
    {
        if (controller.IsLocal() && Guid.TryParse(worldMissionGUIDStr, out Guid worldMissionGUID))
        {
            WorldMissionWobblyIslandUnspeakablePet mission =
            UnitySingleton<WorldMissionManager>.Instance.GetActiveMission<WorldMissionWobblyIslandUnspeakablePet>(worldMissionGUID);
            
            if (mission)
            {
                mission.Set(MissionUnspeakablePet.SeenPetShop, true);
            }
        }
    }
}
