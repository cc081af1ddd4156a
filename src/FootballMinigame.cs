/*
 * Runs a two-goal football game. The server spawns a networked ball, watches both goal triggers,
 * updates the scoreboard, and ends the round once either side reaches maxGoal. A goal destroys the
 * ball, then OnScoredGoal either respawns it or calls Finished. ResetMinigame, also reached
 * through Set and Toggle, clears scores, replaces the ball and stops the win particles. Three RPCs
 * mirror finished/reset state, goals (sound and onGoal) and the reset sound to clients.
 */
using HawkNetworking;
using UnityEngine;
using UnityEngine.Events;
using FMODUnity;

/// <summary>
/// Generic Football Minigame that keeps track of the football and score and resets the game as nessesary.
/// </summary>
[DisallowMultipleComponent]
public class FootballMinigame : HawkNetworkBehaviour, IWobblySetBool
{
    /// <summary>
    /// Teams travel as single bytes in RPCs and are cast back on receipt, so their values must fit
    /// in a byte.
    /// </summary>
    public enum FootBallMinigameTeam : byte
    {
        Left = 0,
        Right = 1,
    };

    #region RPCs
    byte RPC_CLIENT_SET_FINISHED = 0;
    byte RPC_CLIENT_GOAL_SCORED = 0;
    byte RPC_CLIENT_RESET_SCORE = 0;
    #endregion

    /// <summary>
    /// Raised on each peer that receives the goal RPC, after the goal sound, with the team that
    /// scored.
    /// </summary>
    public System.Action<FootBallMinigameTeam> onGoal;

    /// <summary>
    /// The round ends when either scoreboard side is greater than or equal to this. With 5, a
    /// side's fifth goal finishes it.
    /// </summary>
    [SerializeField]
    private byte maxGoal = 5;
    [SerializeField] [EventRef]
    private string scoreGoalSound = "event:/UI/UI_ScoreGoal";
    [SerializeField] [EventRef]
    private string scoreResetSound = "event:/UI/UI_ScoreReset";

    [SerializeField]
    private BaseParticle leftSideWinParticle = null;
    [SerializeField]
    private BaseParticle rightSideWinParticle = null;

    [SerializeField]
    private ColliderTriggerEvent leftGoalCollider = null;
    [SerializeField]
    private ColliderTriggerEvent rightGoalCollider = null;

    [SerializeField]
    private GameObject footballPrefab = null;
    [SerializeField]
    private Transform footballSpawnpoint = null;
    [SerializeField]
    private FootBallScoreBoard scoreBoard = null;

    /// <summary>
    /// Set true on finish. It blocks goal handling and ball respawn until ResetMinigame clears it.
    /// </summary>
    private bool bFinished = false;
    /// <summary>
    /// The ball in play, assigned in the spawn callback. Goal triggers only count this object, and
    /// it is set only through server-side spawning, so on clients the triggers do nothing.
    /// </summary>
    private HawkNetworkBehaviour football = null;

    protected override void Awake()
    {
        base.Awake();

        // Listeners are added on every peer. The handlers only act once football is set.
        if(leftGoalCollider)
        {
            leftGoalCollider.onTriggerEnter.AddListener(OnLeftGoalTriggerEnter);
        }

        if(rightGoalCollider)
        {
            rightGoalCollider.onTriggerEnter.AddListener(OnRightGoalTriggerEnter);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_FINISHED = networkObject.RegisterRPC((HawkNetReader reader, HawkRPCInfo info) => ClientSetFinished(reader, info));
        RPC_CLIENT_GOAL_SCORED = networkObject.RegisterRPC((HawkNetReader reader, HawkRPCInfo info) => ClientGoalScored(reader, info));
        RPC_CLIENT_RESET_SCORE = networkObject.RegisterRPC((HawkNetReader reader, HawkRPCInfo info) => ClientResetScore(reader, info));
    }

    /// <summary>
    /// Set and Toggle both ignore their input and reset the game.
    /// </summary>
    public void Set(bool bValue)
	{
        ResetMinigame();
    }

    public void Toggle()
	{
        ResetMinigame();
    }

    /// <summary> Allows you to reset the minigame. </summary>
    public void ResetMinigame()
    {
        // Only the server resets. Clients learn the result from the two RPCs sent at the end.
        if (networkObject == null || !networkObject.IsServer()) { return; }

        bFinished = false;

        if (scoreBoard)
        {
            scoreBoard.ResetScores();
        }

        // The old ball must be destroyed first, because SpawnFootball does nothing while football
        // is still set.
        DestroyCurrentFootball();
        SpawnFootball();

        // The server stops its particles directly because ClientSetFinished returns early on the
        // server.
        OnReset();

        // send command to reset on client
        networkObject.SendRPC(RPC_CLIENT_SET_FINISHED, true, RPCRecievers.Server | RPCRecievers.All, false);
        // Carries no data. It only triggers the reset sound on receivers.
        networkObject.SendRPC(RPC_CLIENT_RESET_SCORE, RPCRecievers.All);
    }

    // changes the state of the minigame to strictly finished. The minigame will not spawn a new ball until ResetMinigame is called
    private void Finished(FootBallMinigameTeam winningTeam)
    {
        if (networkObject == null || !networkObject.IsServer()) { return; }

        // Applied here because the server skips its own finished RPC. The RPC sends true followed
        // by the team byte, matching what ClientSetFinished reads.
        OnFinished(winningTeam);

        // send command to finished on client
        networkObject.SendRPC(RPC_CLIENT_SET_FINISHED, true, RPCRecievers.Server | RPCRecievers.All, true, (byte)winningTeam);
    }

    // simple function to safely destory the current football.
    private void DestroyCurrentFootball()
    {
        if (networkObject == null || !networkObject.IsServer()) { return; }

        if (football)
        {
            VanishComponent.VanishAndDestroy(football.gameObject);
            // Cleared at once so SpawnFootball can create a new ball and the goal triggers stop
            // matching the old one.
            football = null;
        }
    }

    private void OnFinished(FootBallMinigameTeam winningTeam)
    {
        bFinished = true;

        // Only the winning side's particle plays. Any other enum value plays nothing.
        switch (winningTeam)
        {
        case FootBallMinigameTeam.Left:

            if (leftSideWinParticle)
            {
                leftSideWinParticle.Play();
            }
            break;

        case FootBallMinigameTeam.Right:

            if (rightSideWinParticle)
            {
                rightSideWinParticle.Play();
            }
            break;
        }
    }

    private void OnReset()
    {
        if (rightSideWinParticle)
        {
            rightSideWinParticle.Stop();
        }
        
        if (leftSideWinParticle)
        {
            leftSideWinParticle.Stop();
        }
    }

    // Simple function to spawn a football at the spawnpoint.
    private void SpawnFootball()
    {
        // Does nothing if the prefab or spawn point is missing or a ball is still tracked.
        if (footballPrefab && footballSpawnpoint && !football)
        {
            NetworkPrefab.SpawnNetworkPrefab(footballPrefab, (HawkNetworkBehaviour footballNetwork) =>
            {
                if (footballNetwork)
                {
                    football = footballNetwork;
                }
            }, footballSpawnpoint.position);
        }
    }

    // server side function that determines if the minigame has ended or not.
    private void OnScoredGoal(FootBallMinigameTeam team)
    {
        // Goals are ignored once finished or without a scoreboard. In that case no goal RPC is
        // sent either.
        if (scoreBoard && !bFinished)
        {
            bool bScored = false;
            switch (team)
            {
            // A Left team goal adds to the scoreboard's right field and a Right team goal to the
            // left field. Each field therefore counts goals entering that side's goal trigger.
            case FootBallMinigameTeam.Left:
                bScored = scoreBoard.UpdateScores(0, 1);
                break;

            case FootBallMinigameTeam.Right:
                bScored = scoreBoard.UpdateScores(1, 0);
                break;
            }

            // The fields are OR-ed, so this never clears bFinished. With maxGoal 5, a field at 5
            // finishes the round whichever team just scored.
            bFinished |= scoreBoard.GetLeftScore() >= maxGoal;
            bFinished |= scoreBoard.GetRightScore() >= maxGoal;

            // A new ball spawns only if the round continues and the scoreboard accepted the goal.
            if (!bFinished && bScored)
            {
                SpawnFootball();
            }

            if(bFinished)
            {
                // The team that scored this goal is reported as the winner.
                Finished(team);
            }

            // Sent for the winning goal too, so clients get the goal sound and onGoal as well as
            // the finished state.
            networkObject.SendRPC(RPC_CLIENT_GOAL_SCORED, RPCRecievers.All, (byte)team);
        }
    }

    /// <summary>
    /// The right goal credits the Left team, and only the tracked ball counts. The ball is
    /// destroyed before scoring so that OnScoredGoal can spawn a replacement.
    /// </summary>
    private void OnRightGoalTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.transform.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && football && football == dynamicObject && !bFinished && dynamicObject.networkObject != null)
        {
            DestroyCurrentFootball();
            OnScoredGoal(FootBallMinigameTeam.Left);
        }
    }

    /// <summary>
    /// Mirrors the right-goal handler: the left goal credits the Right team.
    /// </summary>
    private void OnLeftGoalTriggerEnter(ColliderTriggerEvent triggerEvent, Collider collider)
    {
        DynamicObject dynamicObject = collider.transform.GetComponentElseParent<DynamicObject>();
        if (dynamicObject && football && football == dynamicObject && !bFinished && dynamicObject.networkObject != null)
        {
            DestroyCurrentFootball();
            OnScoredGoal(FootBallMinigameTeam.Right);
        }
    }

    #region Client RPC

    private void ClientGoalScored(HawkNetReader reader, HawkRPCInfo info)
    {
        // Reads the single team byte written by OnScoredGoal.
        FootBallMinigameTeam team = (FootBallMinigameTeam)reader.ReadByte();
        if (!string.IsNullOrEmpty(scoreGoalSound))
		{
            RuntimeManager.PlayOneShot(scoreGoalSound, transform.position);
		}
        onGoal?.Invoke(team);
    }

    private void ClientResetScore(HawkNetReader reader, HawkRPCInfo info)
    {
        if (!string.IsNullOrEmpty(scoreResetSound))
        {
            RuntimeManager.PlayOneShot(scoreResetSound, transform.position);
        }
    }

    private void ClientSetFinished(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already ran OnFinished or OnReset before sending, so it skips its own copy.
        if (networkObject.IsServer()) { return; }

        // The payload is a bool, then a team byte only when true; a reset sends false alone. This
        // local shadows the field, which OnFinished sets.
        bool bFinished = reader.ReadBoolean();
        if (bFinished)
        {
            FootBallMinigameTeam winningTeam = (FootBallMinigameTeam)reader.ReadByte();
            OnFinished(winningTeam);
        }
        else
        {
            OnReset();
        }
    }

	#endregion
}
