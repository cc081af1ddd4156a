/*
 * Lobby gamemode that spawns a character for each player controller as soon as that controller
 * spawns. It answers every spawn-point request with the fake editor spawn point.
 */
using HawkNetworking;
using UnityEngine;

public class ArcadeLobbyGamemode : BaseGamemode
{
    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);
        SpawnPlayerCharacter(playerController);
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        return GetFakeEditorSpawnPoint();
    }
}
