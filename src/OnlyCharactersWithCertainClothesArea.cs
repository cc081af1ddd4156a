/*
 * Server-side trigger area that ejects player characters who are not wearing a required clothing
 * item. On entry the character's customization is checked against requiredClothesData. A character
 * without the item is destroyed and spawned again by the current gamemode at the configured spawn
 * point nearest to them. When no spawn point is found, the controller is asked to respawn instead.
 * The check is skipped if the customization or the required data is missing.
 */
using UnityEngine;

public class OnlyCharactersWithCertainClothesArea : WobblyPlayerCharacterTrigger
{
    [SerializeField]
    private PlayerCharacterSpawnPoint[] spawnPoints;
    [SerializeField]
    private ClothingScriptableObject requiredClothesData;

    protected override void OnServerPlayerEnter(PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerEnter(playerCharacter);

        CharacterCustomize characterCustomize = playerCharacter.GetPlayerCharacterCustomize();
        // Without both values there is nothing to compare, so the player is let in.
        if (characterCustomize && requiredClothesData)
        {
            if (!ClothingManager.IsWearing(characterCustomize, requiredClothesData))
            {
                PlayerController playerController = playerCharacter.GetPlayerController();
                if (playerController)
                {
                    // An empty spawnPoints array returns null here and falls through to
                    // ClientRequestRespawn.
                    PlayerCharacterSpawnPoint spawnPoint = FindNearestSpawnPoint(playerCharacter);
                    if (spawnPoint)
                    {
                        // The old character is removed before the gamemode spawns the replacement
                        // at the chosen point.
                        playerController.ServerDestoryPlayerCharacter(false, false);
                        BaseGamemode gamemode = GameInstance.Instance.GetGamemode();
                        if (gamemode)
                        {
                            gamemode.SpawnPlayerCharacter(playerController, null, spawnPoint);
                        }
                    }
                    else
                    {
                        // If no spawn points set respawn the player
                        playerController.ClientRequestRespawn();
                    }
                }
            }
        }
    }

    // Get nearest spawn point from player position
    private PlayerCharacterSpawnPoint FindNearestSpawnPoint(PlayerCharacter playerCharacter)
    {
        Vector3 playerPosition = playerCharacter.GetPlayerPosition();
        float minDistance = float.MaxValue;
        PlayerCharacterSpawnPoint foundSpawnPoint = null;
        // Linear scan for the smallest distance; with distances 5, 3, 3 the second entry wins
        // because ties need a strictly smaller value.
        for (int i = 0; i < spawnPoints.Length; i++)
        {
            // Plain distance, not squared; comparing either gives the same nearest point.
            float spawnPointDistance = (spawnPoints[i].transform.position - playerPosition).magnitude;
            if (spawnPointDistance < minDistance)
            {
                minDistance = spawnPointDistance;
                foundSpawnPoint = spawnPoints[i];
            }
        }

        return foundSpawnPoint;
    }
}
