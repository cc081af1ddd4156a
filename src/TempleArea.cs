/*
 * Tracks players inside a temple trigger. While a player is inside, their customs are disallowed
 * and their death is watched. When one dies there, an RPC goes only to that player's owner, who
 * plays the temple death sound through FMOD. Leaving restores customs and drops the subscription,
 * and OnDestroy unsubscribes from any players still listed.
 */
using System.Collections.Generic;
using UnityEngine;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class TempleArea : StaticObject
{
    private byte RPC_CLIENT_DEATH_SOUND;

    [SerializeField, EventRef]
    private string deathSound = "event:/UI/UI_Temple_Death";
    private WobblyPlayerCharacterTrigger characterTrigger;
    private List<PlayerCharacter> playerCharacters = new List<PlayerCharacter>();
    protected override void Awake()
    {
        base.Awake();

        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        if (characterTrigger)
        {
            // The enter and exit handlers keep the player list and the death subscription paired.
            characterTrigger.onServerPlayerEnter += OnPlayerEnter;
            characterTrigger.onServerPlayerExit += OnPlayerExit;
        }
    }

    protected override void RegisterRPCs(HawkNetworking.HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_DEATH_SOUND = networkObject.RegisterRPC(ClientDeathSound);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        foreach(var i in playerCharacters)
        {
            if (i != null)
            {
                i.onPlayerCharacterKilled -= OnServerPlayerKilled;
            }
        }
    }

    private void OnPlayerEnter(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled += OnServerPlayerKilled;
        playerCharacter.GetPlayerCharacterCustomize()?.SetAllowCustoms(this, false);

        playerCharacters.Add(playerCharacter);
    }

    private void OnPlayerExit(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled -= OnServerPlayerKilled;
        playerCharacter.GetPlayerCharacterCustomize()?.SetAllowCustoms(this, true);

        playerCharacters.Remove(playerCharacter);
    }

    private void OnServerPlayerKilled(PlayerCharacter playerCharacter)
    {
        if(networkObject != null)
        {
            // Sent only to the owner of the killed character, so only that player hears the sound.
            networkObject.SendRPC(RPC_CLIENT_DEATH_SOUND, playerCharacter.networkObject.GetOwner());
        }
    }

    private void ClientDeathSound(HawkNetworking.HawkNetReader reader, HawkNetworking.HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShot(deathSound);
    }
}
