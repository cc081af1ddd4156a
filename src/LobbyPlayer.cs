/*
 * Describes a player in the lobby. Only playerName is sent over the network, written and read as
 * one string, while the connection, save data and character are not serialized.
 */
using FMODUnity;
using HawkNetworking;
using System;
using UnityEngine;
using Object = UnityEngine.Object;

public class LobbyPlayer : IHawkMessage
{
    public HawkConnection networkingPlayer;
    public string playerName;
    public SavePlayerPersistentData playerPersistentData;
    public PlayerCharacter playerCharacter;

    public void Deserialize(HawkNetReader reader)
    {
        playerName = reader.ReadString();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(playerName);
    }
}
