/*
 * Keeps the server's game type and spreads it from host to clients. On the server,
 * SetServerTypeGame stores the type and sends it reliably to every other connection, and each
 * non-host player who connects later gets the current type on its own. A client accepts the
 * message only from the host, stores the type through SetServerTypeGame and, in the client branch,
 * acts on it; ArcadeLobby leads to ClientLoadArcadeLobby.
 */
using HawkNetworking;
using System;
using UnityEngine;

/// <summary>
/// One byte on the wire, which holds the ServerTypeGame value.
/// </summary>
internal struct ServerTypeGameMessage : IHawkMessage
{
    public ServerTypeGame serverType;

    public void Deserialize(HawkNetReader reader)
    {
        this.serverType = (ServerTypeGame)reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write((byte)this.serverType);
    }
}

[DisallowMultipleComponent]
public class GameInstanceMode : MonoBehaviour
{
    private ServerTypeGame serverTypeGame;

    private void OnEnable()
    {
        // Handlers are attached only if the network manager exists when this component is enabled.
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onMessageRecieved += OnMessageRecieved;
            WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;
        }

    }

    private void OnDisable()
    {
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onMessageRecieved -= OnMessageRecieved;
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;
        }
    }

    public void ClientLoadArcadeLobby()
    {
    }

    private void OnServerPlayerConnected(HawkConnection player)
    {
        // The host's own connection is skipped; only remote players need to be sent the current
        // type.
        if(player.IsHost)
        {
            return;
        }

        UpdateClientServerGameType(player);
    }

    private void OnMessageRecieved(HawkConnection sender, int messageid, ArraySegment<byte> data)
    {
        // Only the host's message sets the type; one from any other sender is ignored.
        if(messageid == (int)DefaultUnreliableOrdered.GameInstance_GameType && sender.IsHost)
        {
            ServerTypeGame type = data.Deserialize<ServerTypeGameMessage>().serverType;
            SetServerTypeGame(type);
        }
    }

    /// <summary>
    /// Runs only on clients, from SetServerTypeGame; any type other than ArcadeLobby does nothing.
    /// </summary>
    private void OnClientServerTypeGameChanged(ServerTypeGame serverTypeGame)
    {
        switch(serverTypeGame)
        {
            case ServerTypeGame.ArcadeLobby:
                ClientLoadArcadeLobby();
                break;
        }
    }

    /// <summary>
    /// Sends to every connection except this one; the overload below targets a single connection.
    /// Both send nothing unless this instance is the server.
    /// </summary>
    private void UpdateClientServerGameType()
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            HawkNetworkManager.DefaultInstance.HawkSendMessageOthers(HawkDeliveryMethod.ReliableOrdered,
                (byte)DefaultUnreliableOrdered.GameInstance_GameType, new ServerTypeGameMessage() { serverType = serverTypeGame }.SerializeNonAlloc());
        }
    }

    private void UpdateClientServerGameType(HawkConnection networkingPlayer)
    {
        if (HawkNetworkManager.DefaultInstance.IsServer())
        {
            HawkNetworkManager.DefaultInstance.HawkSendMessage(HawkDeliveryMethod.ReliableOrdered,
                (byte)DefaultUnreliableOrdered.GameInstance_GameType, new ServerTypeGameMessage() { serverType = serverTypeGame }.SerializeNonAlloc(), new HawkConnection[] { networkingPlayer });
        }
    }

    public ServerTypeGame GetServerTypeGame() { return serverTypeGame; }
    public void SetServerTypeGame(ServerTypeGame serverTypeGame)
    {
        this.serverTypeGame = serverTypeGame;

        // The server only sends the type on and never runs the client handler, so client-side
        // loading happens only on receipt.
        if(HawkNetworkManager.DefaultInstance.IsServer())
        {
            UpdateClientServerGameType();
        }
        else
        {
            OnClientServerTypeGameChanged(serverTypeGame);
        }
    }
}
