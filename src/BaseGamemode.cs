/*
 * Base component for gamemodes. On the server, once persistent content has loaded, it spawns a
 * player controller per connected player, then the game state object, then the manager prefabs. It
 * also spawns controllers for players who join later and destroys them when their owner
 * disconnects. Character spawning goes through a chain of overloads that resolves a spawn point to
 * a transform and calls ServerSpawnPlayerCharacter. Respawning prefers a RespawnOption from the
 * controller's RespawnSystem before falling back to a spawn point. Iteration and lookups are
 * delegated to the GameInstance singleton. Subclasses plug in through empty virtual hooks and the
 * spawn-point getters.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// The high execution order makes Unity run this component's Awake, Start and Update after
/// components with a lower order.
/// </summary>
[DisallowMultipleComponent]
[DefaultExecutionOrder(10000)]
public abstract class BaseGamemode : MonoBehaviour
{
    [Header("Base")] 
    [SerializeField] private BaseGameState gameStatePrefab;
    [SerializeField] private PlayerController playerControllerPrefab;
    /// <summary>
    /// Used only by GetFakeEditorSpawnPoint and the gizmo drawn in the scene view.
    /// </summary>
    [SerializeField] private PlayerCharacterSpawnPoint editorFakeTransformSpawn;
    
    /// <summary>
    /// Set by the spawn callback in SpawnGameState. It is also what stops the game state from being
    /// spawned twice.
    /// </summary>
    protected BaseGameState gameState;
    protected HawkNetworkManager networkManager;

    protected virtual void Awake()
    {
        // IsNetworkConnected and IsServer read this cached reference instead of DefaultInstance.
        networkManager = HawkNetworkManager.DefaultInstance;
        
        //Ready content
        UnitySingleton<ParticleManager>.TouchInstance();

        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
        {
            if (!playerControllerPrefab)
            {
                playerControllerPrefab = UnitySingleton<PersistentContentManager>.Instance.GetDefaultPlayerControllerPrefab();
            }
            
            if (!gameStatePrefab)
            {
                gameStatePrefab = UnitySingleton<PersistentContentManager>.Instance.GetBaseGameState();
            }
        });
    }

    /// <summary>
    /// Controllers are spawned before the game state so that SpawnGameState can hand the state to
    /// them. Controllers spawned later receive it in SpawnPlayerController.
    /// </summary>
    protected virtual void Start()
    {
        UnitySingleton<PersistentContentManager>.Instance.AwaitLoad(() =>
        {
            SpawnAllPlayerControllers();
            SpawnGameState();
            SpawnManagers();
        });
    }

    protected virtual void SpawnManagers()
    {
        NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Manager/NotificationManager.prefab", null);
        NetworkPrefab.SpawnNetworkPrefab("Game/Prefabs/Manager/RewardManager.prefab", null);
        
    }
    
    /// <summary>
    /// Handlers are attached only if the network manager exists at enable time. OnDisable checks
    /// InstanceExists before detaching.
    /// </summary>
    protected virtual void OnEnable()
    {
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;
            WobblyNetworkManager.Instance.onServerPlayerDisconnected += OnServerPlayerDisconnected;
        }
    }

    protected virtual void OnDisable()
    {
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;
            WobblyNetworkManager.Instance.onServerPlayerDisconnected -= OnServerPlayerDisconnected;
        }
    }

    protected virtual void Update(){}

    protected virtual void GameStateStarted(BaseGameState baseGameState)
    {
    }

    /// <summary>
    /// Destroys the network object of every controller known to GameInstance, then the game state's
    /// network object.
    /// </summary>
    protected virtual void OnDestroy()
    {
        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(x =>
            {
                x.networkObject.Destroy();
            });
        }

        if (gameState && gameState.networkObject is not null)
        {
            gameState.networkObject.Destroy();
        }
    }
    
    /// <summary>
    /// Only the server spawns controllers, one per player reported by the network manager.
    /// </summary>
    void SpawnAllPlayerControllers()
    {
        if (!IsServer())
        {
            return;
        }

        if (networkManager)
        {
            networkManager.IteratePlayers(player =>
            {
                SpawnPlayerController(player);
            });
        }
    }

    void SpawnGameState()
    {
        // Clients and a mode that already has a state skip this.
        if (!IsServer() || gameState)
        {
            return;
        }

        if (gameStatePrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(gameStatePrefab.gameObject, (behaviour) =>
            {
                gameState = behaviour as BaseGameState;
            });

            // GameStateStarted and ServerGameStateReady receive whatever gameState holds after the
            // spawn call.
            GameStateStarted(gameState);
            
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(x =>
            {
                x.ServerGameStateReady(gameState);
            });
        }
    }
    
    /// <summary>
    /// Does nothing and reports null when not the server, when a controller already exists for this
    /// player and localPlayerid, or when there is no prefab.
    /// </summary>
    public void SpawnPlayerController(HawkConnection player, System.Action<PlayerController> onSpawned = null, int localPlayerid = 0)
    {
        if (!IsServer() || UnitySingleton<GameInstance>.Instance.GetPlayerController(player, localPlayerid))
        {
            onSpawned?.Invoke(null);
            return;
        }

        if (playerControllerPrefab)
        {
            NetworkPrefab.SpawnNetworkPrefab(playerControllerPrefab.gameObject, (behaviour) =>
            {
                PlayerController playerController = behaviour as PlayerController;
                if (playerController)
                {
                    // The death handler, the local id and the OnSpawnedPlayerController hook are
                    // all set up before the caller's callback sees the controller.
                    playerController.onServerPlayerDied += OnServerPlayerDied;
                    playerController.SetLocalPlayerid(localPlayerid);
                    OnSpawnedPlayerController(playerController);

                    if (gameState)
                    {
                        playerController.ServerGameStateReady(gameState);
                    }
                }
                onSpawned?.Invoke(playerController);
            }, null, null, player);
        }
        else
        {
            onSpawned?.Invoke(null);
        }
    }

    /// <summary>
    /// Resolves a spawn point through GetPlayerSpawnPoint. The base version returns null, so unless
    /// a subclass overrides it, this reports null and spawns nothing.
    /// </summary>
    public virtual void SpawnPlayerCharacter(PlayerController playerController, System.Action<PlayerCharacter> onSpawned = null, bool bOwnerFocus = true)
    {
        if (!playerController)
        {
            onSpawned?.Invoke(null);
            return;
        }
        
        var spawnPoint = GetPlayerSpawnPoint(playerController);
        
        if (spawnPoint)
        {
            SpawnPlayerCharacter(playerController, onSpawned, spawnPoint, bOwnerFocus);
        }
        else
        {
            onSpawned?.Invoke(null);
        }
    }
    
    /// <summary>
    /// Calls OnSpawnedPlayerCharacter only when a character is produced. The caller's callback is
    /// invoked either way, with null on failure.
    /// </summary>
    public virtual void SpawnPlayerCharacter(PlayerController playerController, System.Action<PlayerCharacter> onSpawned, Transform playerSpawn, bool bOwnerFocus = true, PlayerCharacter playerCharacterPrefab = null)
    {
        if (playerSpawn)
        {
            playerController.ServerSpawnPlayerCharacter(playerCharacterPrefab, (character) =>
            {
                if (character)
                {
                    OnSpawnedPlayerCharacter(playerController, character);
                }
                onSpawned?.Invoke(character);
            }, playerSpawn.position, playerSpawn.rotation, bOwnerFocus);
        }
        else
        {
            onSpawned?.Invoke(null);
        }
    }
    
    /// <summary>
    /// The spawn point is notified before the caller's callback, and only when a character was
    /// spawned.
    /// </summary>
    public virtual void SpawnPlayerCharacter(PlayerController playerController, System.Action<PlayerCharacter> onSpawned, PlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true, PlayerCharacter playerCharacterPrefab = null)
    {
        if (spawnPoint == null)
        {
            onSpawned?.Invoke(null);
            return;
        }
        
        SpawnPlayerCharacter(playerController, playerCharacter =>
        {
            if (playerCharacter)
            {
                spawnPoint.OnPlayerCharacterSpawned(playerCharacter);
            }
            onSpawned?.Invoke(playerCharacter);
        }, spawnPoint.GetSpawnTransform(), bOwnerFocus, playerCharacterPrefab);
    }
    
    /// <summary>
    /// Nothing happens unless IsRespawningAllowed is overridden to return true. A RespawnOption
    /// from the controller's system takes over completely. respawnOption is forwarded as given,
    /// defaulting to -1.
    /// </summary>
    public virtual void RespawnPlayerCharacter(PlayerController playerController, int respawnOption = -1)
    {
        if (!playerController)
        {
            return;
        }

        if (!IsRespawningAllowed())
        {
            return;
        }

        //Prefer respawn option over spawnpoint
        RespawnSystem respawnSystem = playerController.GetRespawnSystem();
        RespawnOption respawn = null;
        if (respawnSystem)
        {
            respawn = respawnSystem.GetAvaliableRespawnOption(playerController, respawnOption);
        }
        if (respawn)
        {
            respawn.RespawnPlayer(this, playerController);
            return;
        }
        
        PlayerCharacterSpawnPoint spawnPoint = GetPlayerRespawnPoint(playerController);
        RespawnPlayerCharacter(playerController, spawnPoint);
    }
    
    /// <summary>
    /// The current character is removed with the vanish flag and no kill event before a new one is
    /// spawned. With a null spawn point it is still removed, and no replacement is spawned.
    /// </summary>
    public virtual void RespawnPlayerCharacter(PlayerController playerController, PlayerCharacterSpawnPoint spawnPoint, bool bOwnerFocus = true)
    {
        DestoryPlayerCharacter(playerController, false, true);
        SpawnPlayerCharacter(playerController, null, spawnPoint, bOwnerFocus);
    }

    public virtual void DestoryPlayerCharacter(PlayerController playerController, bool bInvokeKillEvent = false, bool bVanish = false)
    {
        if (!playerController)
        {
            return;
        }

        playerController.ServerDestoryPlayerCharacter(bInvokeKillEvent, bVanish);
    }

    /// <summary>
    /// Each controller goes through GetPlayerSpawnPoint, so the base class spawns no characters.
    /// </summary>
    public virtual void SpawnAllPlayerCharacters()
    {
        IteratePlayerControllers(x =>
        {
            SpawnPlayerCharacter(x);
        });
    }
    
    public virtual void DestroyAllPlayerCharacters()
    {
        IteratePlayerControllers(x =>
        {
            DestoryPlayerCharacter(x);
        });
    }
    
    /// <summary>
    /// This gamemode is passed to the input manager as the caller, and bReset is forwarded
    /// unchanged.
    /// </summary>
    public virtual void DisablePlayersGameplayInput(bool bReset = false)
    {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(x =>
        {
            DisablePlayerGameplayInput(x, bReset);
        });
    }

    public virtual void EnablePlayersGameplayInput()
    {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(EnablePlayerGameplayInput);
    }

    public virtual void DisablePlayerGameplayInput(PlayerController playerController, bool bReset = false)
    {
        if (playerController)
        {
            var inputManager = playerController.GetPlayerControllerInputManager();

            inputManager?.DisableGameplayInput(this, bReset);
        }
    }

    public virtual void EnablePlayerGameplayInput(PlayerController playerController)
    {
        if (playerController)
        {
            var inputManager = playerController.GetPlayerControllerInputManager();

            inputManager?.EnableGameplayInput(this);
        }
    }
    
    protected virtual void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        
    }

    protected virtual void OnSpawnedPlayerCharacter(PlayerController playerController, PlayerCharacter playerCharacter)
    {
       
    }

    protected virtual void OnSpawnedPlayerController(PlayerController playerController)
    {
        
    }

    protected virtual void OnDestroyedPlayerController(PlayerController playerController)
    {
        
    }

    /// <summary>
    /// Duplicate connections are harmless here because SpawnPlayerController skips a player who
    /// already has a controller.
    /// </summary>
    protected virtual void OnServerPlayerConnected(HawkConnection player)
    {
        SpawnPlayerController(player);
    }

    protected virtual void OnServerPlayerDisconnected(HawkConnection player)
    {
        if (UnitySingleton<GameInstance>.InstanceExists)
        {
            UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(x =>
            {
                if (x.networkObject.GetOwner() == player)
                {
                    // The hook runs before the network object is destroyed, so subclasses can
                    // still read the controller, for example to drop its score entry.
                    OnDestroyedPlayerController(x);
                    x.networkObject.Destroy();
                }
            });
        }
    }

    public BaseGameState GetBaseGameState()
    {
        return gameState;
    }

    public bool IsNetworkConnected()
    {
        return networkManager.IsConnected();
    }

    public bool IsServer()
    {
        return networkManager.IsServer();
    }

    /// <summary>
    /// True only when the network manager's server type is EditorFakeServer.
    /// </summary>
    public bool IsFakeEditorServer()
    {
        return WobblyNetworkManager.Instance.GetServerType() == WobblyNetworkManager.ServerType.EditorFakeServer;
    }

    public List<PlayerController> GetPlayerControllers()
    {
        return UnitySingleton<GameInstance>.Instance.GetPlayerControllers();
    }
    
    public void IteratePlayerControllers<T>(System.Action<T> expression) where T : PlayerController
    {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(expression);
    }
    
    public void IteratePlayerControllers(System.Action<PlayerController> expression)
    {
        UnitySingleton<GameInstance>.Instance.IteratePlayerControllers(expression);
    }

    public void IteratePlayerCharacters(System.Action<PlayerCharacter> expression)
    {
        UnitySingleton<GameInstance>.Instance.IteratePlayerCharacters(expression);
    }

    public List<PlayerCharacter> GetPlayerCharacters()
    {
        return UnitySingleton<GameInstance>.Instance.GetPlayerCharacters();
    }

    /// <summary>
    /// The base mode never allows respawning, which makes RespawnPlayerCharacter do nothing until a
    /// subclass overrides this.
    /// </summary>
    public virtual bool IsRespawningAllowed()
    {
        return false;
    }

    protected PlayerCharacterSpawnPoint GetFakeEditorSpawnPoint()
    {
        return editorFakeTransformSpawn;
    }
    
    protected virtual PlayerCharacterSpawnPoint GetPlayerSpawnPoint(PlayerController playerController)
    {
        return null;
    }
    
    /// <summary>
    /// By default, respawns reuse the regular spawn point.
    /// </summary>
    protected virtual PlayerCharacterSpawnPoint GetPlayerRespawnPoint(PlayerController playerController)
    {
        return GetPlayerSpawnPoint(playerController);
    }

    protected virtual void OnDrawGizmos()
    {
        GizmosDrawFakeEditorSpawnPoint();
    }

    void GizmosDrawFakeEditorSpawnPoint()
    {
        if (editorFakeTransformSpawn)
        {
            Gizmos.color = Color.magenta;
            // Draws a one-unit cube raised half a unit, so its base sits on the spawn position.
            Gizmos.DrawCube(editorFakeTransformSpawn.GetSpawnTransform().position + Vector3.up * .5f, Vector3.one);
        }
    }
}
