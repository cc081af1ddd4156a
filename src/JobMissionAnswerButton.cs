/*
 * Runs a networked answer prompt for the players on a job. The server calls ShowAnswerButtons,
 * which records the player as pending and tells that player's owning client to show the answer
 * buttons. The client's click handler then sends the player's network id and chosen button type
 * back to the server. ServerSubmitAnswer accepts a submission only while that player is still
 * pending, relays it to the other peers and raises onPlayerSubmittedAnswer, and receiving peers
 * raise the same event through ClientUpdateSubmitAnswer. HideAnswerButtons drops the pending entry
 * and tells the owning client to hide the buttons.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class JobMissionAnswerButton : JobMissionComponent
{
    /// <summary>
    /// Players who were shown the buttons and have not yet answered or been hidden; entries are
    /// added only on the server, and a player is never added twice.
    /// </summary>
    private List<PlayerController> pendingControllers = new List<PlayerController>();

    /// <summary>
    /// Ids returned by RegisterRPC; all stay 0 until RegisterCustomRPCs has run.
    /// </summary>
    private byte RPC_CLIENT_SHOW_ANSWER_BUTTONS = 0, RPC_CLIENT_HIDE_ANSWER_BUTTONS = 0, RPC_SERVER_SUBMIT_ANSWER = 0, RPC_CLIENT_UPDATE_SUBMIT_ANSWER = 0;

    /// <summary>
    /// Called when a JobAnswerButton was pressed. One parameter for the player and another for the answer the player clicked
    /// </summary>
    public Action<PlayerController, JobAnswerButtonType> onPlayerSubmittedAnswer;

    /// <summary>
    /// Reached through the JobMission registerRPCs callback hooked in the base Awake.
    /// </summary>
    protected override void RegisterCustomRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterCustomRPCs(networkObject);

        RPC_CLIENT_SHOW_ANSWER_BUTTONS = networkObject.RegisterRPC(ClientShowAnswerButtons);
        RPC_CLIENT_HIDE_ANSWER_BUTTONS = networkObject.RegisterRPC(ClientHideAnswerButtons);
        RPC_SERVER_SUBMIT_ANSWER = networkObject.RegisterRPC(ServerSubmitAnswer);
        RPC_CLIENT_UPDATE_SUBMIT_ANSWER = networkObject.RegisterRPC(ClientUpdateSubmitAnswer);
    }

    /// <summary>
    /// Each call below returns early unless this peer is the server, so these loops only take
    /// effect there.
    /// </summary>
    public void ShowAnswerButtonsAll()
    {
        for(int i = 0; i < controllersOnJob.Count; i++)
        {
            ShowAnswerButtons(controllersOnJob[i]);
        }
    }

    public void HideAnswerButtonsAll()
    {
        for (int i = 0; i < controllersOnJob.Count; i++)
        {
            HideAnswerButtons(controllersOnJob[i]);
        }
    }

    public void ShowAnswerButtons(PlayerController playerController)
    {
        if (pendingControllers.Contains(playerController) || !playerController)
        {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        // Recorded before sending so that ServerSubmitAnswer will accept this player's reply.
        pendingControllers.Add(playerController);

        // Targets only the owner of the player's network object and passes the player's network id
        // so the receiver can look the controller up.
        networkObject.SendRPC(RPC_CLIENT_SHOW_ANSWER_BUTTONS, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    public void HideAnswerButtons(PlayerController playerController)
    {
        // Only a pending player is hidden; one that already answered was removed in
        // ServerSubmitAnswer and gets no hide RPC.
        if (!pendingControllers.Contains(playerController) || !playerController)
            {
            return;
        }

        if (networkObject == null || !networkObject.IsServer())
        {
            return;
        }

        pendingControllers.Remove(playerController);

        networkObject.SendRPC(RPC_CLIENT_HIDE_ANSWER_BUTTONS, playerController.networkObject.GetOwner(), playerController.networkObject.GetNetworkID());
    }

    /// <summary>
    /// Given to the UI as the handler for the answer buttons on the owning client; it only forwards
    /// the choice, and the server decides whether to accept it.
    /// </summary>
    private void OnPlayerSubmittedAnswer_Client(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        networkObject.SendRPC(RPC_SERVER_SUBMIT_ANSWER, RPCRecievers.SERVER, playerController.networkObject.GetNetworkID(), (byte)buttonType);
    }

    private void OnPlayerSubmittedAnswer_Server(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        if (!networkObject.IsServer())
        {
            return;
        }
        // Relays the accepted answer to the other peers before raising the event here, so
        // receiving peers raise it as well.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_SUBMIT_ANSWER, RPCRecievers.OTHERS, playerController.networkObject.GetNetworkID(), (byte)buttonType);

        OnPlayerSubmittedAnswer(playerController, buttonType);
    }

    private void OnPlayerSubmittedAnswer(PlayerController playerController, JobAnswerButtonType buttonType)
    {
        onPlayerSubmittedAnswer?.Invoke(playerController, buttonType);
    }

    private void ClientUpdateSubmitAnswer(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController)
        {
            // The payload order is network id then button type, as sent by
            // OnPlayerSubmittedAnswer_Server.
            JobAnswerButtonType buttonType = (JobAnswerButtonType)reader.ReadByte();
            OnPlayerSubmittedAnswer(playerController, buttonType);
        }
    }

    private void ServerSubmitAnswer(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
            if (playerController)
            {
                // Remove returns false for a player who is not pending, so a second submission, or
                // one after HideAnswerButtons, is ignored.
                if (pendingControllers.Remove(playerController))
                {
                    JobAnswerButtonType buttonType = (JobAnswerButtonType)reader.ReadByte();
                    OnPlayerSubmittedAnswer_Server(playerController, buttonType);
                }
            }
        }
    }

    private void ClientHideAnswerButtons(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        // Only the peer where this controller is local touches its UI.
        if (playerController && playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedJobCanvas uIPlayerBasedJob = playerBasedUI.GetUIJobCanvas();
                if (uIPlayerBasedJob)
                {
                    UIJobComponentCanvas uIJobComponentCanvas = uIPlayerBasedJob.GetUIJobComponentCanvas();
                    if (uIJobComponentCanvas)
                    {
                        uIJobComponentCanvas.HideAwnserButtons();
                    }
                }
            }
        }
    }

    private void ClientShowAnswerButtons(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController playerController = GameInstance.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (playerController && playerController.IsLocal())
        {
            PlayerBasedUI playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                UIPlayerBasedJobCanvas uIPlayerBasedJob = playerBasedUI.GetUIJobCanvas();
                if (uIPlayerBasedJob)
                {
                    UIJobComponentCanvas uIJobComponentCanvas = uIPlayerBasedJob.GetUIJobComponentCanvas();
                    if (uIJobComponentCanvas)
                    {
                        uIJobComponentCanvas.ShowAwnserButtons(OnPlayerSubmittedAnswer_Client);
                    }
                }
            }
        }
    }

    /// <summary>
    /// True while at least one player is pending; since only the server adds entries, this stays
    /// false on clients.
    /// </summary>
    public bool IsWaitingForPlayerResponse()
    {
        return pendingControllers.Count > 0;
    }
}
