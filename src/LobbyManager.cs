/*
 * Keeps the lobby's player list, one entry per connection, and mirrors it from the server to the
 * other peers. On the server, connect and disconnect events from WobblyNetworkManager add or
 * remove entries, and each change sends the serialized list to the others by RPC. A client
 * replaces its whole list with each copy it receives. After a connect, the server also sends a
 * request RPC to the new player alone. Save data that comes back is stored on the sender's entry
 * and, when that entry has a character, its clothes are applied. The RPC id fields hold the bytes
 * RegisterRPC returns and mean nothing until RegisterRPCs has run.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public class LobbyManager : HawkNetworkBehaviour
{
    public static LobbyManager Instance { get; private set; }

    byte RPC_CLIENT_REQUEST_PLAYER_PERSISTENT_DATA;
    byte RPC_CLIENT_UPDATE_LOBBY_PLAYERS;
    byte RPC_SERVER_RECIEVED_PLAYER_PERSISTENT_DATA;

    [SerializeField] private PlayerCharacter playerCharacterPrefab;
    [SerializeField] private Transform playerSpawn;

    /// <summary>
    /// Built up by the server; on a client this field is swapped for a freshly deserialized list on
    /// every update.
    /// </summary>
    private HawkMessageList<LobbyPlayer> lobbyPlayers = new HawkMessageList<LobbyPlayer>();

    protected override void Awake()
    {
        base.Awake();

        // The first instance wins; a later copy destroys its whole GameObject, not just this
        // component.
        if (!Instance)
        {
            Instance = this;
        }
        else
        {
            Debug.LogWarning("Destorying duplicate " + typeof(LobbyManager));
            Destroy(gameObject);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REQUEST_PLAYER_PERSISTENT_DATA = networkObject.RegisterRPC(ClientRequestPlayerPersistentData);
        RPC_CLIENT_UPDATE_LOBBY_PLAYERS = networkObject.RegisterRPC(ClientUpdateLobbyPlayers);

        RPC_SERVER_RECIEVED_PLAYER_PERSISTENT_DATA = networkObject.RegisterRPC(ServerRecievedPlayerPersistentData);
    }

    private void OnEnable()
    {
        // Events are only subscribed if the network manager already exists when this is enabled;
        // otherwise this enable gets no connect or disconnect calls.
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;
            WobblyNetworkManager.Instance.onServerPlayerDisconnected += OnServerPlayerDisconnected;
        }

    }

    private void OnDisable()
    {
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;
            WobblyNetworkManager.Instance.onServerPlayerDisconnected -= OnServerPlayerDisconnected;
        }
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
    }

    void ServerSpawnPlayerCharacter(LobbyPlayer lobbyPlayer)
    {
        if (lobbyPlayer == null || lobbyPlayer.playerCharacter) return;
    }

    void OnServerPlayerConnected(HawkConnection player)
    {
        Debug.Log("Player connected to lobby");

        LobbyPlayer lobbyPlayer = new LobbyPlayer();

        lobbyPlayer.networkingPlayer = player;
        lobbyPlayer.playerName = "Bob";
        lobbyPlayers.Add(lobbyPlayer);

        ServerSpawnPlayerCharacter(lobbyPlayer);

        // Goes only to the new player's connection, not to everyone.
        ServerRequestPlayerPersistentData(player);
        OnLobbyPlayersListUpdated(lobbyPlayers);
    }

    void OnServerPlayerDisconnected(HawkConnection player)
    {
        Debug.Log("Player disconnected from lobby");

        // Every entry for that connection is removed before the list is resent and its characters
        // are destroyed.
        lobbyPlayers.RemoveAll(x => x.networkingPlayer == player);

        OnLobbyPlayersListUpdated(lobbyPlayers);

        UnitySingleton<GameInstance>.Instance.DestoryAllPlayerCharacters(player);
    }


    void OnPlayerPersistentDataLoaded(LobbyPlayer lobbyPlayer, SavePlayerPersistentData playerPersistentData)
    {
        if (playerPersistentData == null) return;

        // Clothes can only be applied to an existing character, but the data is already kept on
        // the entry by the caller.
        if (lobbyPlayer == null || !lobbyPlayer.playerCharacter) return;

        CharacterCustomize playerCharacterCustomize = lobbyPlayer.playerCharacter.GetPlayerCharacterCustomize();

        if(playerCharacterCustomize)
        {
            playerCharacterCustomize.SetClothesData(playerPersistentData.CurrentClothes);
        }
    }

    /// <summary>
    /// Only the server resends. On a client the call returns without sending, so a received list is
    /// not echoed back.
    /// </summary>
    void OnLobbyPlayersListUpdated(HawkMessageList<LobbyPlayer> lobbyPlayers)
    {
        // The network object can still be null before networking has started, and then nothing is
        // sent.
        if (networkObject == null) return;

        if (networkObject.IsServer())
        {
            ServerUpdateLobbyPlayers();
        }
    }

    void ServerRequestPlayerPersistentData(HawkConnection player)
    {
        if (!networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_REQUEST_PLAYER_PERSISTENT_DATA, player);
    }

    void ServerUpdateLobbyPlayers()
    {
        if (!networkObject.IsServer()) return;

        // Goes to every peer but the sender, with the list serialized as the payload.
        networkObject.SendRPC(RPC_CLIENT_UPDATE_LOBBY_PLAYERS, RPCRecievers.Others, lobbyPlayers.SerializeNonAlloc());
    }

    void ServerRecievedPlayerPersistentData(HawkNetReader reader, HawkRPCInfo info)
    {
        // The payload is a length-prefixed byte block, deserialized into the save data.
        ArraySegment<byte> data = reader.ReadBytesAndSize();
        SavePlayerPersistentData persistentData = data.Deserialize<SavePlayerPersistentData>();

        // Entries are matched by the RPC's sender, so data from a connection with no entry is
        // dropped.
        LobbyPlayer lobbyPlayer = lobbyPlayers.Find(x => x.networkingPlayer == info.sender);
        if(lobbyPlayer != null)
        {
            lobbyPlayer.playerPersistentData = persistentData;
            Debug.Log(WobblyNetworkManager.Instance.GetClientTag() + "Saved data recieved");

            OnPlayerPersistentDataLoaded(lobbyPlayer, persistentData);
        }
    }




    void ClientRequestPlayerPersistentData(HawkNetReader reader, HawkRPCInfo info)
    {
        SaveGameManager saveGameManager = SaveGameManager.Instance;
        if (!saveGameManager) return;
    }

    void ClientUpdateLobbyPlayers(HawkNetReader reader, HawkRPCInfo info)
    {
        ArraySegment<byte> data = reader.ReadBytesAndSize();
        lobbyPlayers = data.Deserialize<HawkMessageList<LobbyPlayer>>();

        OnLobbyPlayersListUpdated(lobbyPlayers);
    }


    /// <summary>
    /// Returns the field itself, not a copy. On a client a held reference goes stale after the next
    /// update replaces the field.
    /// </summary>
    public List<LobbyPlayer> GetLobbyPlayers()
    {
        return this.lobbyPlayers;
    }

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.magenta;
        if (playerSpawn)
        {
            // A unit cube raised half a unit, so it sits on the spawn point instead of being
            // centred on it.
            Gizmos.DrawWireCube(playerSpawn.position + (Vector3.up * 0.5f), Vector3.one);
        }
    }
}
