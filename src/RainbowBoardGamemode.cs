/*
 * Runs the rainbow board mode: it spawns each character as soon as its controller appears,
 * remembers the board and the game state, and lets the N and M keys drive the board. N makes a new
 * board and picks a random color from it as the color to stand on; M drops the tiles that lack
 * that color.
 */
using UnityEngine;

public class RainbowBoardGamemode : BaseGamemode
{
    [SerializeField]
    private PlayerCharacterSpawnPoint defaultPlayerSpawn;

    private RainbowBoard rainbowBoard;
    private RainbowBoardGameState rainbowBoardGameState;

    protected override void Awake()
    {
        base.Awake();
        rainbowBoard = FindObjectOfType<RainbowBoard>();
    }

    protected override void Start()
    {
        base.Start();
        IsServer();
    }

    protected override void GameStateStarted(BaseGameState baseGameState)
    {
        base.GameStateStarted(baseGameState);
        // A direct cast, so a game state of another type throws InvalidCastException here.
        rainbowBoardGameState = (RainbowBoardGameState)baseGameState;
    }

    protected override void Update()
    {
        base.Update();
        if(Input.GetKeyDown(KeyCode.N))
        {
            RndBoard();
        }
        if(Input.GetKeyDown(KeyCode.M))
        {
            DropBoard();
        }
    }

    private void RndBoard()
    {
        if(rainbowBoard)
        {
            rainbowBoard.ServerGenerateNewBoard();
        }

        // The stand color is picked after the new board is generated, so the color is taken from
        // the new board.
        if(rainbowBoardGameState && rainbowBoard)
        {
            rainbowBoardGameState.SetCurrentStandColor(rainbowBoard.GetRndColorFromBoard());
        }
    }

    private void DropBoard()
    {
        if(rainbowBoard && rainbowBoardGameState)
        {
            rainbowBoard.ServerDropTilesWithoutColor(rainbowBoardGameState.GetCurrentStandColor());
        }
    }

    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);
        SpawnPlayerCharacter(playerController);
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);
        if(!spawnPoint)
        {
            // Falls back to the serialized default when the base class gives no point.
            spawnPoint = defaultPlayerSpawn;
        }
        return spawnPoint;
    }
}
