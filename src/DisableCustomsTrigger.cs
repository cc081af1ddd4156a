/*
 * When a player enters this trigger on the server, customs are turned off on that player's
 * customization, and turned back on when the player leaves. This trigger is passed along as the
 * source both times.
 */
using UnityEngine;

public class DisableCustomsTrigger : WobblyPlayerCharacterTrigger
{
    protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerEnter(playerCharacter);
        CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
        // Players without a customization component are skipped.
        if (characterCustomize)
        {
            characterCustomize.SetAllowCustoms(this, false);
        }
    }

    protected override void OnServerPlayerExit(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerExit(playerCharacter);
        CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
        if (characterCustomize)
        {
            characterCustomize.SetAllowCustoms(this, true);
        }
    }
}
