/*
 * Makes a respawn option available to a player whose character enters its trigger collider. The
 * player then respawns at the assigned spawn point, and the option reports its own position when
 * no spawn point is set.
 */
using UnityEngine;
using UnityEngine.Events;

public class TriggerRespawnOption : RespawnOption
{
    [SerializeField]
    private PlayerCharacterSpawnPoint spawnPoint;

    protected override void OnRespawnPlayer(BaseGamemode gamemode, PlayerController playerController)
    {
        gamemode.RespawnPlayerCharacter(playerController, spawnPoint, true);
    }

    public override Vector3 GetRespawnPointPosition()
    {
        if (spawnPoint)
        {
            return spawnPoint.transform.position;
        }

        return transform.position;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Searching the parents finds the character even when the collider belongs to one of its
        // child objects.
        PlayerCharacter playerCharacter = other.GetComponentInParent<PlayerCharacter>();
        if (playerCharacter)
        {
            MakeAvaliable(playerCharacter.GetPlayerController());
        }
    }
}
