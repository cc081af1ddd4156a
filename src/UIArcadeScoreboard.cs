/*
 * Network messages carry arcade results: a timestep plus each player's name and score. The
 * scoreboard shows these in fixed player slots while a countdown runs from that timestep, and
 * relays the countdown's finish through onCountDownFinished.
 */
using System;
using HawkNetworking;
using UnityEngine;

public struct ArcadeScoreboardPlayerResult : IHawkMessage
{
    public string playerName;
    public byte score;

    /// <summary>
    /// Reads fields in the same order Serialize writes them, name then score; changing one side
    /// alone breaks the message.
    /// </summary>
    public void Deserialize(HawkNetReader reader)
    {
        playerName = reader.ReadString();
        score = reader.ReadByte();
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(playerName);
        writer.Write(score);
    }

    /// <summary>
    /// With WinCondition 4, a score of 4 or more counts as a win; 3 does not.
    /// </summary>
    public bool HasWon()
    {
        return score >= UIArcadeScoreboard.WinCondition;
    }
}

public class ArcadeScoreboardResults : IHawkMessage
{
    public ulong timestep;
    public HawkMessageList<ArcadeScoreboardPlayerResult> playerResults = new HawkMessageList<ArcadeScoreboardPlayerResult>();

    public void Deserialize(HawkNetReader reader)
    {
        timestep = reader.ReadUInt64();
        playerResults.Deserialize(reader);
    }

    public void Serialize(HawkNetWriter writer)
    {
        writer.Write(timestep);
        playerResults.Serialize(writer);
    }
}

public class UIArcadeScoreboard : UIElement
{
    /// <summary>
    /// Score needed to win; also the pip count at which UIArcadeScoreboardPlayer shows the win
    /// sprite.
    /// </summary>
    public const uint WinCondition = 4;

    /// <summary>
    /// Countdown length in seconds, passed to the countdown's StartTimer.
    /// </summary>
    private const uint CountDownTimer = 5;

    public System.Action onCountDownFinished;

    #region UI

    [SerializeField]
    private UIArcadeScoreboardCountdown countdown;

    [SerializeField]
    private UIArcadeScoreboardPlayer[] playerScores;

    #endregion

    #region Unity Events

    protected override void Awake()
    {
        base.Awake();

        HideAllPlayerScores();

        if (countdown)
        {
            countdown.onCountDownFinished += OnCountDownFinished;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    #endregion

    private void HideAllPlayerScores()
    {
        foreach (UIArcadeScoreboardPlayer playerScore in playerScores)
        {
            playerScore?.Hide();
        }
    }

    public void Show(ArcadeScoreboardResults results)
    {
        if (IsShowing())
            return;
        if (results == null)
            return;
        // The whole update is dropped when there are more results than player slots or while the
        // board is already showing, so a second result set doesn't replace the first until it is
        // hidden.
        if (results.playerResults.Count > playerScores.Length)
            return;

        Show();

        if (countdown)
        {
            countdown.StartTimer(CountDownTimer, results.timestep);
        }

        HideAllPlayerScores();

        // Result i fills slot i; slots past the result count stay hidden from the call above.
        for (int i = 0; i < results.playerResults.Count; i++)
        {
            UIArcadeScoreboardPlayer playerScore = playerScores[i];
            ArcadeScoreboardPlayerResult playerResult = results.playerResults[i];

            if (playerScore)
            {
                playerScore.Show(playerResult);
            }
        }
    }

    private void OnCountDownFinished()
    {
        onCountDownFinished?.Invoke();
    }
}
