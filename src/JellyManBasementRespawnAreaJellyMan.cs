/*
 * Plays a JellyMan cutscene for a player after the server respawns them through a linked respawn
 * area. On the server, NetworkStart subscribes to the area's respawn event. Each respawn sends an
 * RPC to the respawned player's owner, carrying that player's network ID. ClientRespawned resolves
 * the ID and, for the local player, starts a delayed cutscene. It picks the completed or
 * not-completed dialog from the mission's state on that client.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class JellyManBasementRespawnAreaJellyMan : HawkNetworkBehaviour
{
    [SerializeField, WorldMission]
    private string jellyBasementMission = null;
    [SerializeField]
    private RespawnArea respawnArea = null;
    [SerializeField]
    private MissionDialogScriptableObject jellyMissionCompletedDialog = null;
    [SerializeField]
    private MissionDialogScriptableObject jellyMissionNotCompletedDialog = null;
    [SerializeField]
    private CameraFocusTransition jellyManCamera = null;

    /// <summary>
    /// RPC ID returned by RegisterRPC for ClientRespawned; the server's send uses it.
    /// </summary>
    private byte RPC_CLIENT_RESPAWNED;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RESPAWNED = networkObject.RegisterRPC(ClientRespawned);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Only the server subscribes, so each respawn produces one RPC from the server.
        if (networkObject.IsServer())
        {
            respawnArea.onServerRespawnedUsingSpawnPoint += OnRespawnedUsingSpawnPoint;
        }
    }

    private void OnRespawnedUsingSpawnPoint(PlayerController playerController)
    {
        // Ignores the event if the network object is gone or this instance is not the server.
        if (networkObject == null || !networkObject.IsServer())
            return;

        // Targets the respawned player's owner, so only that connection runs ClientRespawned.
        networkObject.SendRPC(RPC_CLIENT_RESPAWNED, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    private IEnumerator Cutscene(MissionDialogScriptableObject missionDialog, PlayerController playerController)
    {
        // Waits one second after the respawn RPC arrives before starting the dialog.
        yield return new WaitForSeconds(1.0f);

        yield return UnitySingleton<WorldMissionManager>.Instance.PlaySimpleCutscene(this, new List<PlayerController>() { playerController }, jellyManCamera, missionDialog, null);
    }

    private void ClientRespawned(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the uint32 network ID written by the sender. An unknown ID yields no controller
        // and no cutscene.
        var playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());

        // Requires the local player and a parseable mission GUID; otherwise nothing plays.
        if (playerController && playerController.IsLocal() && System.Guid.TryParse(jellyBasementMission, out var guid))
        {
            bool bCompleted = UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(guid);

            if (bCompleted)
            {
                StartCoroutine(Cutscene(jellyMissionCompletedDialog, playerController));

            } else
            {
                StartCoroutine(Cutscene(jellyMissionNotCompletedDialog, playerController));
            }
        }
    }
}
