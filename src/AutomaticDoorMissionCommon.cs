/*
 * Opens a shared AutomaticDoor for players who meet a set of mission requirements and closes it
 * once the last such player has left. The requirement check runs on the peer whose local player
 * entered the trigger. That peer then sends an RPC to the owner and server naming its player
 * controller's network ID. ServerOpen keeps the set of players the door was opened for, and the
 * first one added opens it. The player-exit handler removes players from that set and closes the
 * door when it empties.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class AutomaticDoorMissionCommon : HawkNetworking.HawkNetworkSubBehaviour
{
    [SerializeField] private AutomaticDoor automaticDoor;

    [SerializeField] private WobblyPlayerCharacterTrigger characterTrigger;

    [SerializeField] private MissionCommonComponentRequirement[] requirements;

    #region RPCS

    private byte RPC_SERVER_OPEN;

    public override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_OPEN = networkObject.RegisterRPC(ServerOpen);
    }

    #endregion

    /// <summary>
    /// Players the door is currently held open for; the count moving between zero and nonzero is
    /// what opens and closes the door.
    /// </summary>
    private List<PlayerController> serverOpenForPlayers = new();

    public override void NetworkStart(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        characterTrigger.onLocalPlayerEnter += OnLocalPlayerEnter;
        characterTrigger.onServerPlayerExit += OnServerPlayerExit;
    }

    private void OnLocalPlayerEnter(PlayerCharacter character)
    {
        if (HasMetRequirements())
        {
            PlayerController playerController = character.GetPlayerController();
            if (playerController)
            {
                networkObject.SendRPC(RPC_SERVER_OPEN, RPCRecievers.OwnerAndServer, playerController.networkObject.GetNetworkID());
            }
        }
    }

    private void OnServerPlayerExit(PlayerCharacter character)
    {
        if (serverOpenForPlayers.Remove(character.GetPlayerController()))
        {
            if (serverOpenForPlayers.Count == 0)
            {
                automaticDoor.Set(false);
            }
        }
    }

    /// <summary>
    /// Null or empty requirements count as met.
    /// </summary>
    private bool HasMetRequirements()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if(!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }

    private void ServerOpen(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        uint playerNetworkID = reader.ReadUInt32();

        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(playerNetworkID);
        // Only honours a request whose sender owns the named player controller.
        if (playerController && playerController.networkObject.GetOwner() == info.sender)
        {
            // Duplicates and players without a character are ignored, so each player counts once.
            if (serverOpenForPlayers.Contains(playerController) || !playerController.GetPlayerCharacter())
            {
                return;
            }

            if (serverOpenForPlayers.Count == 0)
            {
                automaticDoor.Set(true);
            }
            serverOpenForPlayers.Add(playerController);
        }
    }
}
