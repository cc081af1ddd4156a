/*
 * Respawns a player at the configured override spawn point, or otherwise through the gamemode with
 * -1, and reports the matching position; with no override, that position is this object's own.
 */
using UnityEngine;

public class DefaultRespawnOption : RespawnOption
{
    [SerializeField]
    private PlayerCharacterSpawnPoint overrideSpawnPoint;

    protected override void OnRespawnPlayer(BaseGamemode gamemode, PlayerController playerController)
    {
        if (overrideSpawnPoint)
        {
            gamemode.RespawnPlayerCharacter(playerController, overrideSpawnPoint, true);
        }
        else
        {
            gamemode.RespawnPlayerCharacter(playerController, -1);
        }
    }

    public override Vector3 GetRespawnPointPosition()
    {
        if (overrideSpawnPoint)
        {
            return overrideSpawnPoint.GetSpawnTransform().position;
        }
        return base.transform.position;
    }
}
