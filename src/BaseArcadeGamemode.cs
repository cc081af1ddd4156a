/*
 * Runs the server-side match flow for arcade modes. It walks through GamemodeState values, tracks
 * a score entry per player controller, shows a networked scoreboard between rounds and loads an
 * additive win scene at match end. SetGameState is the only entry point for a state change: it
 * stamps the network timestep, runs the matching OnState hook and tells every arcade player
 * controller. While the server is connected, Update runs the per-state hook each frame. When a
 * round ends, the UI scoreboard's countdown calls back into OnScoreboardCountDownFinished, which
 * either ends the match or starts another round depending on GetWinningPlayer.
 */
using System;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

public abstract class BaseArcadeGamemode : BaseGamemode
{
    /// <summary>
    /// Kept as an ordered list of pairs, so scoreboard results and the win scene follow the order
    /// in which controllers were added. A KeyValuePair cannot be changed in place, so
    /// UpdatePlayerScore replaces the whole entry.
    /// </summary>
    protected List<KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult>> 
        playerControllerScores = new List<KeyValuePair<PlayerController,ArcadeScoreboardPlayerResult>>();
    
    /// <summary>
    /// Gamemode-level callback fired after the UI scoreboard countdown. OnStateRoundEnded adds a
    /// handler that removes itself when it runs.
    /// </summary>
    protected System.Action onScoreboardCountdownFinished;
    /// <summary>
    /// Selects which UpdateState hook runs each server frame. It only changes through SetGameState.
    /// </summary>
    [SerializeField][HawkReadOnlyAttribute] protected GamemodeState currentState;
    /// <summary>
    /// Network timestep of the most recent SetGameState. It is sent to player controllers with each
    /// state notification.
    /// </summary>
    protected ulong gameStateChangedTime;
    protected BaseArcadeGameState arcadeGameState;
    const string WinSceneName = "Arcade_Additive_Win";
    /// <summary>
    /// If the network manager reports fewer players than this, the mode shuts down, except on the
    /// editor fake server.
    /// </summary>
    const int MIN_REQUIRED_PLAYERS = 2;

    /// <summary>
    /// If the cast fails, arcadeGameState stays null, and
    /// InformPlayerControllerCurrentGamemodeState then returns early, so no controller is notified.
    /// The error is logged only when a non-null state of the wrong type was given. The move to
    /// WaitingForPlayers happens either way.
    /// </summary>
    protected override void GameStateStarted(BaseGameState baseGameState)
    {
        base.GameStateStarted(baseGameState);
        
        arcadeGameState = baseGameState as BaseArcadeGameState;
        
        if (!arcadeGameState)
        {
            if (baseGameState)
            {
                Debug.LogError(baseGameState.GetType() + " doesn't derive from " + typeof(BaseArcadeGameState));
            }
        }
        
        //Wait for players.
        SetGameState(GamemodeState.WaitingForPlayers);
    }

    /// <summary>
    /// Nothing runs while disconnected, not even base.Update. Clients stop after base.Update, so
    /// states and player counts are driven only on the server.
    /// </summary>
    protected override void Update()
    {
        if (!IsNetworkConnected())
        {
            return;
        }

        base.Update();

        if (!HawkNetworkManager.DefaultInstance || !HawkNetworkManager.DefaultInstance.IsServer())
        {
            return;
        }
        
        UpdateStates();
        CheckConnectedPlayers();
    }

    /// <summary>
    /// Deactivating the GameObject stops Update and triggers OnDisable, which removes the connect
    /// and disconnect handlers. After that, the client disconnects.
    /// </summary>
    void CheckConnectedPlayers()
    {
        if (HawkNetworkManager.DefaultInstance.GetPlayers().Count < MIN_REQUIRED_PLAYERS)
        {
            if ((IsFakeEditorServer()) == false)
            {
                gameObject.SetActive(false);
                WobblyNetworkManager.Instance?.Disconnect();
            }
        }
    }

    /// <summary>
    /// States without a case fall through and do nothing this frame.
    /// </summary>
    void UpdateStates()
    {
        switch (currentState)
        {
            case GamemodeState.WaitingForPlayers: UpdateStateWaitingForPlayers();
                break;
            case GamemodeState.MatchStarted:    UpdateStateMatchStarted();
                break;
            case GamemodeState.MatchEnded:      UpdateStateMatchEnded();
                break;
            case GamemodeState.RoundStarted:    UpdateStateRoundStarted();
                break;
            case GamemodeState.RoundEnded:      UpdateStateRoundEnded();
                break;
            case GamemodeState.Game:            UpdateStateGame();
                break;
        }
    }

    /// <summary>
    /// The UpdateState hooks run once per server frame while their state is current. They are empty
    /// here for subclasses to fill in.
    /// </summary>
    protected virtual void UpdateStateWaitingForPlayers()
    {
        
    }

    protected virtual void UpdateStateMatchStarted()
    {
        
    }

    protected virtual void UpdateStateRoundStarted()
    {
        
    }

    protected virtual void UpdateStateRoundEnded()
    {
     
    }

    protected virtual void UpdateStateMatchEnded()
    {

    }

    protected virtual void UpdateStateGame()
    {
        
    }
    
    /// <summary>
    /// The OnState hooks run once, synchronously, inside SetGameState when the state is entered.
    /// </summary>
    protected virtual void OnStateWaitingForPlayers() {}

    protected virtual void OnStateMatchStarted() {}

    protected virtual void OnStateMatchEnded()
    {
        ShowWinScene();
    }

    protected virtual void OnStateRoundStarted() {}

    /// <summary>
    /// The handler is added each time a round ends and removes itself when it fires, so each round
    /// end leads to exactly one winner check.
    /// </summary>
    protected virtual void OnStateRoundEnded()
    {
        ShowScoreboard();
        // Whenever the scoreboard count down is finished we do another check
        // to see if there's a winning player.
        onScoreboardCountdownFinished += OnRoundEndedScoreboardCountdownFinished;
    }

    protected virtual void OnStateGame() {}
    
    /// <summary>
    /// The parameter hides the currentState field. The gameState check only gates the log message.
    /// </summary>
    void OnGameStateChanged(GamemodeState currentState)
    {
        if (gameState)
        {
            Debug.Log(GetType() + " State changed to " + currentState);
        }
        
        // The timestep is copied into a local so that the scheduled notification carries the time
        // of this change. Reading the field later could give a value from a newer SetGameState.
        var changedTimestep = gameStateChangedTime;
        
        MainThreadManager.Run(() =>
        {
            InformAllPlayerControllerCurrentGamemodeState(currentState, changedTimestep);
        }, UpdateMode.Update, true);
 
        switch (currentState)
        {
            case GamemodeState.WaitingForPlayers: OnStateWaitingForPlayers();
                break;
            case GamemodeState.MatchStarted:    OnStateMatchStarted();
                break;
            case GamemodeState.MatchEnded:      OnStateMatchEnded();
                break;
            case GamemodeState.RoundStarted:    OnStateRoundStarted();
                break;
            case GamemodeState.RoundEnded:      OnStateRoundEnded();
                break;
            case GamemodeState.Game:            OnStateGame();
                break;
        }
    }

    /// <summary>
    /// Any player whose result reports HasWon ends the match, and MatchEnded loads the win scene.
    /// Otherwise a new round starts.
    /// </summary>
    void OnRoundEndedScoreboardCountdownFinished()
    {
        onScoreboardCountdownFinished -= OnRoundEndedScoreboardCountdownFinished;

        PlayerController winningPlayer = GetWinningPlayer();
        
        if (winningPlayer)
        {
            SetGameState(GamemodeState.MatchEnded);
        }
        else
        {
            SetGameState(GamemodeState.RoundStarted);
        }
    }

    /// <summary>
    /// This is reached only through the subscription made in ShowScoreboard, and it unsubscribes so
    /// each scoreboard showing gives a single callback. If no UIArcadeCanvas or scoreboard was
    /// found, it is never called, and the round-end decision never runs.
    /// </summary>
    protected virtual void OnScoreboardCountDownFinished()
    {
        HideScoreboard();
        var arcadeCanvas = UnitySingleton<UIArcadeCanvas>.Instance;
        if (arcadeCanvas)
        {
            var scoreboard = arcadeCanvas.GetUIArcadeScoreboard();
            if (scoreboard)
            {
                scoreboard.onCountDownFinished -= OnScoreboardCountDownFinished;
            }
        }

        onScoreboardCountdownFinished?.Invoke();
    }
    /// <summary>
    /// An override that returns null suppresses the notification to all controllers.
    /// </summary>
    protected virtual ArcadeGamemodeStateChanged CreateGamemodeStateChanged(GamemodeState state, ulong changedTimestep)
    {
        return new ArcadeGamemodeStateChanged()
        {
            state = state,
            changedTimestep = changedTimestep
        };
    }
    
    void InformAllPlayerControllerCurrentGamemodeState(GamemodeState state, ulong changedTimestep)
    {
        var stateChanged = CreateGamemodeStateChanged(state, changedTimestep);

        if (stateChanged == null)
        {
            return;
        }
        
        IteratePlayerControllers<BaseArcadePlayerController>(x =>
        {
            InformPlayerControllerCurrentGamemodeState(stateChanged, x);
        });
    }
    
    /// <summary>
    /// Each state maps to one Server* call on the controller. Nothing is sent before a valid arcade
    /// game state exists.
    /// </summary>
    void InformPlayerControllerCurrentGamemodeState(ArcadeGamemodeStateChanged stateChanged, BaseArcadePlayerController playerController)
    {
        if (!playerController || !arcadeGameState)
        {
            return;
        }

        if (stateChanged == null)
        {
            return;
        }
        
        switch (stateChanged.state)
        {
            case GamemodeState.WaitingForPlayers:
                playerController.ServerOnWaitingForPlayers(stateChanged);
                break;
            case GamemodeState.MatchStarted:
                playerController.ServerOnMatchStarted(stateChanged);
                break;
            case GamemodeState.MatchEnded:
                playerController.ServerOnMatchEnded(stateChanged);
                break;
            case GamemodeState.RoundStarted:
                playerController.ServerOnRoundStarted(stateChanged);
                break;
            case GamemodeState.RoundEnded:
                playerController.ServerOnRoundEnded(stateChanged);
                break;
            case GamemodeState.Game:
                playerController.ServerOnGame(stateChanged);
                break;
        }
    }

    /// <summary>
    /// Takes a snapshot of the current results in list order, stamped with the current timestep,
    /// and sends the same results object to every arcade controller.
    /// </summary>
    protected void ShowScoreboard()
    {
        ArcadeScoreboardResults  results = new ArcadeScoreboardResults();
        results.timestep = HawkNetworkManager.DefaultInstance.GetTimestep();
        
        for (int i = 0; i < playerControllerScores.Count; i++)
        {
            results.playerResults.Add(playerControllerScores[i].Value);
        }
        
        IteratePlayerControllers<BaseArcadePlayerController>((x) =>
        {
            x.ServerShowScoreboard(results);
        });

        var arcadeCanvas = UnitySingleton<UIArcadeCanvas>.Instance;
        if (arcadeCanvas)
        {
            var scoreboard = arcadeCanvas.GetUIArcadeScoreboard();
            if (scoreboard)
            {
                // The local UI countdown drives the round-end flow. See
                // OnScoreboardCountDownFinished.
                scoreboard.onCountDownFinished += OnScoreboardCountDownFinished;
            }
        }
    }

    /// <summary>
    /// Returns early when the win scene is already loaded. The sceneLoaded handler is attached
    /// before loading starts so the completion is not missed.
    /// </summary>
    public void ShowWinScene()
    {
        if (!UnityEngine.SceneManagement.SceneManager.GetSceneByName(WinSceneName).IsValid())
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(
                WinSceneName, UnityEngine.SceneManagement.LoadSceneMode.Additive);
        }
    }
    
    private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode loadSceneMode)
    {
        // Other scenes that load in the meantime are ignored, and the handler stays attached until
        // the win scene arrives.
        if (scene.name == WinSceneName)
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;

            // Only the first root object with a CameraFocus is used, and each player controller's
            // owner camera is pointed at it.
            var cameraFocusObject =
                Array.Find(scene.GetRootGameObjects(), x => x.GetComponent<CameraFocus>());

            if (cameraFocusObject)
            {
                var cameraFocus = cameraFocusObject.GetComponent<CameraFocus>();
                if (cameraFocus != null)
                {
                    IteratePlayerControllers(x => x.SetOwnerCameraFocus(cameraFocus));
                }
            }
            
            // Searches every loaded scene, not only the win scene, and passes the full score list
            // in its stored order.
            ArcadeWin winComponent = FindObjectOfType<ArcadeWin>();
            if (winComponent)
            {
                winComponent.SpawnPlayers(playerControllerScores);
            }
        }
    }

    protected void HideScoreboard()
    {
        IteratePlayerControllers<BaseArcadePlayerController>((x) =>
        {
            x.ServerHideScoreboard();
        });
    }

    /// <summary>
    /// Every entry whose key matches is updated. A controller whose deferred entry has not been
    /// added yet gets no points.
    /// </summary>
    protected void UpdatePlayerScore(PlayerController playerController, int amount)
    {
        for (int i = 0; i < playerControllerScores.Count; i++)
        {
            var keyValuePair = playerControllerScores[i];

            if (keyValuePair.Key == playerController)
            {
                var result = keyValuePair.Value;
                // The sum is truncated to a byte, so it wraps. For example, 250 + 10 gives 4, and
                // 3 + (-5) gives 254.
                result.score = (byte) (result.score + amount);
                playerControllerScores[i] = new KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult>(playerController, result);
            }
        }
    }

    /// <summary>
    /// Requests made while disconnected are dropped. Setting the same state again re-runs its hooks
    /// and notifications.
    /// </summary>
    public void SetGameState(GamemodeState currentState)
    {
        if (!HawkNetworkManager.DefaultInstance || 
            !HawkNetworkManager.DefaultInstance.IsConnected())
        {
            return;
        }
        
        gameStateChangedTime = HawkNetworkManager.DefaultInstance.GetTimestep();
        this.currentState = currentState;
        
        OnGameStateChanged(currentState);
    }

    /// <summary>
    /// Entries are checked in list order, so when several players have won, the one added earliest
    /// is returned. Returns null if the list is empty or no one has won.
    /// </summary>
    public PlayerController GetWinningPlayer()
    {
        for (int i = 0; i < playerControllerScores.Count; i++)
        {
            var data = playerControllerScores[i];

            if (data.Value.HasWon())
            {
                return data.Key;
            }
        }
        
        return null;
    }

    /// <summary>
    /// The score entry is added later, in LateUpdate through MainThreadManager, starting at 0 with
    /// the controller's current player name.
    /// </summary>
    protected override void OnSpawnedPlayerController(PlayerController playerController)
    {
        base.OnSpawnedPlayerController(playerController);

        MainThreadManager.Run(() =>
        {
            var result = new ArcadeScoreboardPlayerResult()
            {
                playerName = playerController.GetPlayerName(),
                score = 0,
            };
        
            playerControllerScores.Add(new KeyValuePair<PlayerController, ArcadeScoreboardPlayerResult>(playerController, result));
        }, UpdateMode.LateUpdate, true);
    }

    protected override void OnDestroyedPlayerController(PlayerController playerController)
    {
        base.OnDestroyedPlayerController(playerController);
        
        // Removes every entry for the controller, including any duplicates.
        playerControllerScores.RemoveAll((x) => x.Key == playerController);
    }
}
