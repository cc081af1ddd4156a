/*
 * Swaps a screen's mesh to match the observatory mission's progress, using three looks: the mesh
 * assigned in the scene, a found-coordinates mesh and a completed mesh. On network start it parses
 * the mission GUID, keeps the scene mesh as the "off" look and registers for mission start with
 * the manager. If the mission is already running it hooks in at once, and if the mission is
 * already completed it shows the completed mesh. While hooked, each mission update chooses between
 * the found-coordinates mesh and the off mesh, and completion shows the completed mesh. OnDestroy
 * removes the same callbacks it added.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class ObservatoryCoordsTV : HawkNetworkBehaviour
{
    [SerializeField] 
    private MeshFilter screenRendererFilter = null;
    [SerializeField] 
    private Mesh foundCoordsMesh = null;
    [SerializeField] 
    private Mesh completedMesh = null;

    [SerializeField, WorldMission()] 
    private string missionGUIDStr = null;

    private Mesh offMesh = null;
    private WorldMissionWobblyIslandObservatory observatoryMission = null;

    private Guid missionGUID = default;
    
    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        // The parse result is not checked, and the GUID produced here is used for every manager
        // call below and again in OnDestroy.
        Guid.TryParse(missionGUIDStr, out missionGUID);

        if (screenRendererFilter)
        {
            // Capture the scene mesh before any swap so that OnMissionUpdated can restore it while
            // the codes are still wrong.
            offMesh = screenRendererFilter.sharedMesh;
        }
        // Registering before the active check means a mission that starts later still reaches
        // OnMissionStarted.
        UnitySingleton<WorldMissionManager>.Instance.AddStartCallback(missionGUID, OnMissionStarted);
        if (!UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(missionGUID))
        {
            WorldMission worldMission = UnitySingleton<WorldMissionManager>.Instance.GetActiveMission(missionGUID);
            if (worldMission)
            {
                OnMissionStarted(worldMission);
            }
        }
        else
        {
            // Null is passed as the mission because OnMissionCompleted ignores both arguments and
            // only swaps the mesh.
            OnMissionCompleted(null, true);
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        UnitySingleton<WorldMissionManager>.Instance.RemoveStartCallback(missionGUID, OnMissionStarted);

        if (observatoryMission)
        {
            observatoryMission.onUpdated -= OnMissionUpdated;
            observatoryMission.onMissionCompleted -= OnMissionCompleted;
        }
    }

    private void OnMissionStarted(WorldMission worldMission)
    {
        // The cast yields null for any other WorldMission subtype, and then no events are hooked.
        observatoryMission = worldMission as WorldMissionWobblyIslandObservatory;
        if (observatoryMission)
        {
            observatoryMission.onUpdated += OnMissionUpdated;
            observatoryMission.onMissionCompleted += OnMissionCompleted;
            // Apply the current progress right away instead of waiting for the next onUpdated
            // event.
            OnMissionUpdated(observatoryMission);
        }
    }
    private void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        if (screenRendererFilter)
        {
            screenRendererFilter.sharedMesh = completedMesh;
        }
    }
    private void OnMissionUpdated(WorldMissionWobblyIslandObservatory mission)
    {
        // Correct codes show the coordinates; otherwise the screen reverts to the mesh captured at
        // start.
        if (mission.HasDoneCorrectCodes())
        {
            OnFoundCoords();
        }
        else if (screenRendererFilter)
        {
            screenRendererFilter.sharedMesh = offMesh;
        }
    }
    private void OnFoundCoords()
    {
        if (screenRendererFilter)
        {
            screenRendererFilter.sharedMesh = foundCoordsMesh;
        }
    }
}
