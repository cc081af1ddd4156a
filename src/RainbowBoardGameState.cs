/*
 * Keeps the current stand colour and raises onCurrentStandColorChanged whenever it is set. On the
 * server, setting it also sends an RPC to all receivers. Clients apply the colour received in that
 * RPC through the same setter, which on a client only stores it and raises the event, so nothing
 * is sent again.
 */
using HawkNetworking;
using System;
using UnityEngine;

public class RainbowBoardGameState : BaseGameState
{
    /// <summary>
    /// RPC id that the network object returns at registration; it has to be registered before
    /// ServerUpdateStandColor can send.
    /// </summary>
    private byte RPC_CLIENT_UPDATE_STAND_COLOR;

    public Action<Color> onCurrentStandColorChanged;
    private Color currentStandColor;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        this.RPC_CLIENT_UPDATE_STAND_COLOR = networkObject.RegisterRPC(ClientUpdateStandColor);
    }

    public void SetCurrentStandColor(Color currentStandColor) 
    { 
        this.currentStandColor = currentStandColor;

        // Raised on both server and clients, before any network send.
        onCurrentStandColorChanged?.Invoke(currentStandColor);

        if (networkObject.IsServer())
            ServerUpdateStandColor(currentStandColor);
    }

    public Color GetCurrentStandColor() { return currentStandColor; }

    private void ServerUpdateStandColor(Color color)
    {
        if (!networkObject.IsServer())
            return;

        // If the sender also receives the RPC, the server ignores it in ClientUpdateStandColor,
        // since the colour is already set there.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_STAND_COLOR, RPCRecievers.All, color);
    }

    private void ClientUpdateStandColor(HawkNetReader reader, HawkRPCInfo info)
    {
        Color standColor = reader.ReadColor();
        // The colour is read before the server check so the payload is consumed either way.
        if (networkObject.IsServer())
            return;
        SetCurrentStandColor(standColor);
    }
}
