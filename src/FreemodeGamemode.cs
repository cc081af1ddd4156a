/*
 * Runs the open-world mode: it spawns each player's character once the scenes have loaded and that
 * player's save has arrived, respawns players right after they die, and picks where characters
 * appear. A new controller either waits on the static scene-loading event, whose handler then
 * processes every controller, or goes straight to waiting for its persistent data. Both paths end
 * in OnPersistentDataLoaded, which spawns only when the player has no character yet. Spawn points
 * fall back from the base class's choice to the last house the player bought and then to the
 * serialized start point; respawn points use the nearest bus stop instead of a house.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class FreemodeGamemode : BaseGamemode
{
    /// <summary>
    /// Respawn options at or above this value are handed to the base class; the more negative ones
    /// are handled here.
    /// </summary>
    public const int RESPAWN_OPTION_DEFAULT = -1;
    public const int RESPAWN_OPTION_HOME = -2;
    public const int RESPAWN_OPTION_DEFAULT_SPAWN_POINT = -3;

    [SerializeField]
    private PlayerCharacterSpawnPoint playerStartSpawnPoint;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The scene event is static, so the handler is removed to keep it from calling into a
        // destroyed gamemode.
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadedScenes;
    }

    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);

        WorldManager worldManager = UnitySingleton<WorldManager>.Instance;
        // Spawning waits until every async scene has loaded and, when a WorldManager exists, its
        // extra scenes too; without a WorldManager the scene check alone decides.
        if (HawkSceneManager.HasFinishedAllSceneAsyncLoading() &&
           (worldManager && worldManager.HasLoadedExtraScenes() || !worldManager))
        {
            if (!playerController.HasRecievedSave())
            {
                playerController.onServerPersistentDataLoaded += OnPersistentDataLoaded;
            }
            else
            {
                OnPersistentDataLoaded(playerController, playerController.GetPlayerPersistentData());
            }
        }
        else
        {
            // Defers this controller; OnLoadedScenes picks it up together with every other
            // controller when loading finishes.
            HawkSceneManager.onFinishedAllSceneLoadingAsync += OnLoadedScenes;
        }
    }

    private void OnLoadedScenes()
    {
        // Removes the subscription before processing, so a later loading pass does not repeat this
        // work.
        HawkSceneManager.onFinishedAllSceneLoadingAsync -= OnLoadedScenes;

        foreach (PlayerController playerController in GetPlayerControllers())
        {
            if (!playerController.HasRecievedSave())
                playerController.onServerPersistentDataLoaded += OnPersistentDataLoaded;
            else
                OnPersistentDataLoaded(playerController, playerController.GetPlayerPersistentData());
        }
    }

    private void OnPersistentDataLoaded(PlayerController playerController, SavePlayerPersistentData data)
    {
        // Each subscription is removed as it fires, and the character check below keeps a
        // controller handled more than once from getting a second character.
        playerController.onServerPersistentDataLoaded -= OnPersistentDataLoaded;

        if (!playerController.GetPlayerCharacter())
            SpawnPlayerCharacter(playerController, null, true);
    }

    protected override void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        base.OnServerPlayerDied(playerController, playerCharacter);

        // Death immediately requests a respawn; this mode also reports respawning as always
        // allowed.
        playerController.ClientRequestRespawn();
    }

    protected override void OnSpawnedPlayerCharacter(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        base.OnSpawnedPlayerCharacter(playerController, playerCharacter);
    }

    public override void RespawnPlayerCharacter(PlayerController playerController, int respawnOption= RESPAWN_OPTION_DEFAULT)
    {
        // Example: the default -1 or any non-negative option goes to the base class; -2 and -3 are
        // resolved here, and lower values find no spawn point and also reach the base class.
        if (respawnOption >= RESPAWN_OPTION_DEFAULT)
        {
            base.RespawnPlayerCharacter(playerController, respawnOption);
            return;
        }

        PlayerCharacterSpawnPoint spawnPoint = null;
        FreemodePlayerController freemodePlayerController = playerController as FreemodePlayerController;

        if (respawnOption == RESPAWN_OPTION_DEFAULT_SPAWN_POINT)
        {
            spawnPoint = playerStartSpawnPoint;
        }
        else if(respawnOption == RESPAWN_OPTION_HOME)
        {
            if (freemodePlayerController && !spawnPoint)
            {
                PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
                if (playerControllerUnlocker)
                {
                    BuyableHouse lastHouseBrought = playerControllerUnlocker.GetLastHouseBrought();
                    if (lastHouseBrought)
                    {
                        spawnPoint = lastHouseBrought.GetRndSpawnPoint();
                    }
                }
            }
        }


        // When the chosen point is missing, such as for a player without a bought house, the base
        // class handles the same option.
        if (!spawnPoint)
        {
            base.RespawnPlayerCharacter(playerController, respawnOption);
            return;
        }

        RespawnPlayerCharacter(playerController, spawnPoint);
    }

    public override bool IsRespawningAllowed()
    {
        return true;
    }

    protected override PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);

        // Only freemode players without a base-chosen point get a random spawn point at the last
        // house they bought.
        if (playerController is FreemodePlayerController && !spawnPoint)
        {
            PlayerControllerUnlocker playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
            if (playerControllerUnlocker)
            {
                BuyableHouse lastHouseBrought = playerControllerUnlocker.GetLastHouseBrought();
                if(lastHouseBrought)
                {
                    spawnPoint = lastHouseBrought.GetRndSpawnPoint();
                }
            }
        }

        if(!spawnPoint)
        {
            spawnPoint = playerStartSpawnPoint;
        }

        return spawnPoint;
    }

    protected override PlayerCharacterSpawnPoint GetPlayerRespawnPoint(PlayerController playerController)
    {
        PlayerCharacterSpawnPoint spawnPoint = base.GetPlayerSpawnPoint(playerController);
        
        // Bus stops are searched only when the base class gave no point and the player has an
        // unlocker.
        if(!spawnPoint && playerController.GetPlayerControllerUnlocker())
        {
            BusStop[] busStops = Object.FindObjectsOfType<BusStop>();
            if(busStops.Length != 0)
            {
                PlayerCharacter playerCharcter = playerController.GetPlayerCharacter();
                if(playerCharcter)
                {
                    BusStop closestBusStop = null;
                    float minDist = float.MaxValue;

                    // Picks the stop nearest the character; example: stops at distances 10 and 4
                    // give the one at 4. Destroyed entries are skipped.
                    for (int i = 0; i < busStops.Length; i++)
                    {
                        BusStop busStop = busStops[i];
                        if(busStop)
                        {
                            float dist = Vector3.Distance(busStop.transform.position, playerCharcter.GetPlayerPosition());
                            if(dist < minDist)
                            {
                                closestBusStop = busStop;
                                minDist = dist;
                            }
                        }
                    }

                    if(closestBusStop)
                    {
                        spawnPoint = closestBusStop.GetSpawnPoint();
                    }
                }
                else
                {
                    // Without a character there is no position to measure from, so a random stop
                    // is used; Random.Range with int bounds excludes the upper bound, so every
                    // index is valid.
                    BusStop busStop = busStops[Random.Range(0, busStops.Length)];
                    if(busStop)
                    {
                        spawnPoint = busStop.GetSpawnPoint();
                    }
                }
            }
        }

        // The start point is the last fallback for both spawning and respawning, so the result is
        // null only if it is unassigned too.
        if (!spawnPoint)
        {
            spawnPoint = playerStartSpawnPoint;
        }

        return spawnPoint;
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (playerStartSpawnPoint)
        {
            Gizmos.color = Color.yellow;
            // The unit cube is raised half a unit so it sits on top of the spawn point instead of
            // being centered on it.
            Gizmos.DrawWireCube(playerStartSpawnPoint.transform.position + Vector3.up * 0.5f, Vector3.one);
        }
    }
}
