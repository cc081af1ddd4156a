/*
 * Runs a round-based arcade mode in which one randomly chosen player is the trashman and the
 * others try to survive. Each round spawns every character ragdolled, dresses the trashman, and
 * holds gameplay input until the game state begins. The game state ends the round when the
 * trashman is gone or no other player still has a character. At round end points are awarded,
 * every character is destroyed and props are put back. The chosen trashman lives in the shared
 * game state, which the spawn-point and spawn callbacks also read.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Serialized outfit the trashman is dressed in when spawned.
/// </summary>
[System.Serializable]
class TrashManClothes
{
    [SerializeField]
    public ClothingHat clothingHat;
    [SerializeField]
    public ClothingTop clothingTop;
    [SerializeField]
    public ClothingBottom clothingBottom;
}

[DisallowMultipleComponent]
public class TrashDispensorGamemode : BaseArcadeGamemode
{
    private const ulong WAITFORPLAYERS_TIME = 1000ul;
    private const ulong ROUNDSTARTED_TIME = 7000ul;

    [Header("TrashDispensor Gamemode")]
    [SerializeField]
    private PlayerCharacterSpawnPoint trashManSpawnTransform;
    [SerializeField]
    private PlayerCharacterSpawnPoint[] nonTrashmanSpawnPoints;
    [SerializeField]
    private TrashManClothes trashManClothes;

    private TrashDispensorGameState trashDispensorGameState;

    protected override void Awake()
    {
        base.Awake();
        // Each DynamicObject in the scene gets a TrashDispensorProp once, and objects that already
        // have one are left alone.
        PrepareDynamicObjects();
    }

    protected override void GameStateStarted(BaseGameState baseGameState)
    {
        base.GameStateStarted(baseGameState);
        trashDispensorGameState = baseGameState as TrashDispensorGameState;
    }

    private void PrepareDynamicObjects()
    {
        DynamicObject[] dynamicObjects = FindObjectsOfType<DynamicObject>();
        foreach (DynamicObject dynamicObject in dynamicObjects)
        {
            if(!dynamicObject.gameObject.GetComponent<TrashDispensorProp>())
            {
                dynamicObject.gameObject.AddComponent<TrashDispensorProp>();
            }
        }
    }

    private void ResetDynamicObjects()
    {
        // Puts every object carrying a ResetTransform back to its recorded transform between
        // rounds.
        ResetTransform[] resetTransforms = FindObjectsOfType<ResetTransform>();
        foreach (ResetTransform resetTransform in resetTransforms)
        {
            resetTransform.ResetTransformToOrignal();
        }
    }

    protected override void UpdateStateWaitingForPlayers()
    {
        base.UpdateStateWaitingForPlayers();
    }

    protected override void UpdateStateMatchStarted()
    {
        base.UpdateStateMatchStarted();
    }

    protected override void UpdateStateRoundStarted()
    {
        base.UpdateStateRoundStarted();
    }

    protected override void UpdateStateRoundEnded()
    {
        base.UpdateStateRoundEnded();
    }

    protected override void UpdateStateMatchEnded()
    {
        base.UpdateStateMatchEnded();
    }

    protected override void UpdateStateGame()
    {
        base.UpdateStateGame();

        // A missing trashman, or one whose character is gone, ends the round.
        if (!trashDispensorGameState.GetTrashmanPlayerController() || 
            trashDispensorGameState.GetTrashmanPlayerController().GetPlayerCharacter() == null)
        {
            SetGameState(GamemodeState.RoundEnded);
        }

        // Editor-only shortcut: gives every player 4 points and ends the round at once.
        if (Application.isEditor && Input.GetKeyDown(KeyCode.F))
        {
            IteratePlayerControllers((playerController) =>
            {
                UpdatePlayerScore(playerController, 4);
            });
            SetGameState(GamemodeState.RoundEnded);
        }

        // Counts survivors who are not the trashman; example: with the trashman and two others
        // alive the count is 2.
        int playersAliveCount = 0;
        IteratePlayerControllers((playerController) =>
        {
            if (playerController.GetPlayerCharacter() && playerController != trashDispensorGameState.GetTrashmanPlayerController())
            {
                playersAliveCount++;
            }
        });

        // With no survivors left the round ends, except on a fake editor server.
        if (playersAliveCount == 0 && !IsFakeEditorServer())
        {
            SetGameState(GamemodeState.RoundEnded);
        }
    }

    protected override void OnStateWaitingForPlayers()
    {
        base.OnStateWaitingForPlayers();
    }

    protected override void OnStateMatchStarted()
    {
        base.OnStateMatchStarted();
        // A match goes straight into its first round.
        SetGameState(GamemodeState.RoundStarted);
    }

    protected override void OnStateMatchEnded()
    {
        base.OnStateMatchEnded();
    }

    protected override void OnStateRoundStarted()
    {
        base.OnStateRoundStarted();

        List<PlayerController> playerControllers = GetPlayerControllers();
        if(playerControllers.Count > 0)
        {
            // Random.Range with int bounds excludes the maximum; example: 4 controllers give an
            // index from 0 to 3.
            int rndPlayerControllerIndex = UnityEngine.Random.Range(0, playerControllers.Count);
            trashDispensorGameState.SetTrashmanPlayerController(playerControllers[rndPlayerControllerIndex] as TrashDispensorPlayerController);
        }

        SpawnAllPlayerCharacters();
        // Characters stay still until OnStateGame turns gameplay input back on.
        DisablePlayersGameplayInput();
    }

    protected override void OnStateRoundEnded()
    {
        List<PlayerCharacter> playerCharacters = GetPlayerCharacters();
        // Example: only the trashman alive gives the trashman 1 point; the trashman and two others
        // alive gives each of the two 1 point and the trashman none.
        if(playerCharacters.Count == 1 && playerCharacters[0].GetPlayerController() == trashDispensorGameState.GetTrashmanPlayerController())
        {
            UpdatePlayerScore(trashDispensorGameState.GetTrashmanPlayerController(), 1);
        }
        else
        {
            foreach (PlayerCharacter playerCharacter in playerCharacters)
            {
                if (playerCharacter.GetPlayerController() != trashDispensorGameState.GetTrashmanPlayerController())
                {
                    UpdatePlayerScore(playerCharacter.GetPlayerController(), 1);
                }
            }
        }

        // Scoring above needs the characters, so they are destroyed only after it; the trashman is
        // cleared so the next round picks a new one.
        trashDispensorGameState.SetTrashmanPlayerController(null);
        DestroyAllPlayerCharacters();
        ResetDynamicObjects();

        base.OnStateRoundEnded();
    }

    protected override void OnStateGame()
    {
        base.OnStateGame();
        EnablePlayersGameplayInput();
    }

    protected override void OnSpawnedPlayerCharacter(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        base.OnSpawnedPlayerCharacter(playerController, playerCharacter);

        // Every spawned character starts ragdolled.
        playerCharacter.GetRagdollController()?.Ragdoll();
        if (playerController == trashDispensorGameState.GetTrashmanPlayerController())
        {
            playerCharacter.GetPlayerCharacterCustomize()?.SetClothingPiece(ClothingSelectionType.Hat, trashManClothes.clothingHat);
            playerCharacter.GetPlayerCharacterCustomize()?.SetClothingPiece(ClothingSelectionType.Top, trashManClothes.clothingTop);
            playerCharacter.GetPlayerCharacterCustomize()?.SetClothingPiece(ClothingSelectionType.Bottom, trashManClothes.clothingBottom);
        }
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);
        if(!spawnPoint)
        {
            // The trashman gets the fixed point; others get a random one from the array, or none
            // if it is empty.
            if (playerController == trashDispensorGameState.GetTrashmanPlayerController())
            {
                spawnPoint = trashManSpawnTransform;
            }
            else
            {
                if (nonTrashmanSpawnPoints != null && nonTrashmanSpawnPoints.Length > 0)
                {
                    int rndIndex = Random.Range(0, nonTrashmanSpawnPoints.Length);
                    spawnPoint = nonTrashmanSpawnPoints[rndIndex];
                }
            }
        }
        return spawnPoint;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        if (trashManSpawnTransform)
        {
            // Red marks the trashman point and blue the others, each cube raised half a unit.
            Gizmos.color = Color.red;
            Gizmos.DrawCube(trashManSpawnTransform.transform.position + Vector3.up * 0.5f, Vector3.one);
        }
        if(nonTrashmanSpawnPoints != null)
        {
            Gizmos.color = Color.blue;
            foreach (PlayerCharacterSpawnPoint spawnPoint in nonTrashmanSpawnPoints)
            {
                if(spawnPoint != null)
                {
                    if(spawnPoint.GetSpawnTransform())
                    {
                        Gizmos.DrawCube(spawnPoint.GetSpawnTransform().position + Vector3.up * 0.5f, Vector3.one);
                    }
                }
            }
        }
    }
}
