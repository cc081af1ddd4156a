/*
 * While a player is inside this trigger, the server turns off their character customisation, using
 * this area as the source. It turns customisation back on when they leave.
 */
using UnityEngine;

public class MountainBasePlayerArea : WobblyPlayerCharacterTrigger
{
	protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
	{
		base.OnServerPlayerEnter(playerCharacter);

		CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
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
