/*
 * Plays a short cutscene for a player after the server respawns them through this area's respawn
 * point. The server-side respawn event sends an RPC only to the respawned player's owner, carrying
 * that player's network ID. The receiving peer looks up the controller and, if it is local, waits
 * briefly and runs a single-player cutscene through WorldMissionManager with the configured camera
 * focus and dialog.
 */
using HawkNetworking;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DressAsClownUpstairsArea : HawkNetworkSubBehaviour
{
    #region Fields
    // NetworkBehaviour
    private byte RPC_CLIENT_RESPAWNED;

    // Serialized Fields
    [SerializeField] private RespawnArea respawnArea;
    [SerializeField] private CameraFocusTransition cameraFocus;
    [SerializeField] private MissionDialogScriptableObject respawnedDialog;

    #endregion Fields

    #region NetworkBehaviour Methods
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RESPAWNED = networkObject.RegisterRPC(ClientRespawned);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        respawnArea.onServerRespawnedUsingSpawnPoint += OnServerRespawned;
    }

    private void OnServerRespawned(PlayerController controller)
    {
        // Targeting the owner means only the peer controlling that player receives the event.
        networkObject.SendRPC(RPC_CLIENT_RESPAWNED, controller.networkObject.GetOwner(), controller.networkObject.GetNetworkID());
    }
    #endregion NetworkBehaviour Methods

    #region RPC Callbacks
    private void ClientRespawned(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!info.sender.IsHost)
            return;

        PlayerController playerController = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // A missing or non-local controller for the received ID is skipped.
        if (playerController && playerController.IsLocal())
        {
            StartCoroutine(RespawnedCutscene(playerController));
        }
    }
    #endregion RPC Callbacks

    #region Respawn Cutscene
    private IEnumerator RespawnedCutscene(PlayerController controller)
    {
        // Short delay to ensure the player is back in control
        yield return new WaitForSeconds(0.2f);

        var worldMissionManager = UnitySingleton<WorldMissionManager>.Instance;
        // The list holds just the respawned player, so only they are put in the cutscene.
        yield return worldMissionManager.PlaySimpleCutscene(this, new List<PlayerController>() { controller }, cameraFocus, respawnedDialog);
    }
    #endregion Respawn Cutscene
}
