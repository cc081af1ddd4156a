/*
 * Server-side area that tracks players through a WobblyPlayerCharacterTrigger. While a player is
 * inside, their customizations are disallowed with this area as the source. Their death makes
 * their owning client play a death sound through an RPC. Leaving undoes both, and on destroy the
 * kill handler is removed from players still overlapping.
 */
using System.Collections.Generic;
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(WobblyPlayerCharacterTrigger))]
public class LargeLabArea : HawkNetworkBehaviour
{
    [SerializeField]
    [EventRef]
    private string deathSound = "event:/UI/UI_ScienceLab_Death";

    private byte RPC_CLIENT_PLAY_DEATH;

    private WobblyPlayerCharacterTrigger characterTrigger;

    protected override void Awake()
    {
        base.Awake();
        characterTrigger = GetComponent<WobblyPlayerCharacterTrigger>();
        characterTrigger.onServerPlayerEnter += OnServerPlayerEnter;
        characterTrigger.onServerPlayerExit += OnServerPlayerExit;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAY_DEATH = networkObject.RegisterRPC(ClientPlayDeathSound);
    }

    private void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled += OnPlayerCharacterKilled;
        CharacterCustomize playerCharacterCustomize = playerCharacter.GetPlayerCharacterCustomize();
        if (playerCharacterCustomize)
        {
            // The same area is passed as the source when customs are re-allowed on exit.
            playerCharacterCustomize.SetAllowCustoms(this, bAllowedCustoms: false);
        }
    }

    private void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        playerCharacter.onPlayerCharacterKilled -= OnPlayerCharacterKilled;
        CharacterCustomize playerCharacterCustomize = playerCharacter.GetPlayerCharacterCustomize();
        if (playerCharacterCustomize)
        {
            playerCharacterCustomize.SetAllowCustoms(this, bAllowedCustoms: true);
        }
    }

    private void OnPlayerCharacterKilled(PlayerCharacter character)
    {
        // Sent only to the owner of the killed character, so only that player hears the sound.
        networkObject.SendRPC(RPC_CLIENT_PLAY_DEATH, character.networkObject.GetOwner());
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // Unsubscribes from players still inside so their later deaths no longer call into this
        // destroyed area.
        List<PlayerCharacter> overlappingPlayers = characterTrigger.GetOverlappingPlayers();
        for (int i = 0; i < overlappingPlayers.Count; i++)
        {
            if (overlappingPlayers[i])
            {
                overlappingPlayers[i].onPlayerCharacterKilled -= OnPlayerCharacterKilled;
            }
        }
    }

    private void ClientPlayDeathSound(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShot(deathSound);
    }
}
