/*
 * Shows one player's name and score as three score pips plus a win pip, filling one more pip every
 * half second until the displayed count reaches the score.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIArcadeScoreboardPlayer : UIElement
{
    #region UI

    [Header("UI")]
    [SerializeField]
    private Text playerNameText;

    [SerializeField]
    private Image score1;

    [SerializeField]
    private Image score2;

    [SerializeField]
    private Image score3;

    [SerializeField]
    private Image winScore;

    [Header("UI Resources")]
    [SerializeField]
    private Sprite sNonScore;

    [SerializeField]
    private Sprite sNonWinScore;

    [SerializeField]
    private Sprite sScore;

    [SerializeField]
    private Sprite sWinScore;

    #endregion

    #region Values

    /// <summary>
    /// Number of pips currently filled; it climbs toward playerScore.
    /// </summary>
    private int animScore;

    private int playerScore;

    private float updateTime;

    private const float ScoreUpdateTime = 0.5f;

    #endregion

    #region Unity Events

    private void Update()
    {
        if (Time.time - updateTime >= ScoreUpdateTime)
        {
            updateTime = Time.time;
            UpdateScore();
        }
    }

    #endregion

    private void UpdateScore()
    {
        // Once animScore reaches the score nothing changes; a score above 4 keeps counting but all
        // four pips already look filled.
        if (animScore >= playerScore)
        {
            return;
        }

        // Without all four images the animation stalls rather than advancing animScore.
        if (!score1 || !score2 || !score3 || !winScore)
            return;

        animScore += 1;

        // For a score of 2: at 0.5 s pip 1 fills, at 1.0 s pip 2 fills, and pip 3 and the win pip
        // keep their empty sprites.
        SetScoreSprite(score1, animScore >= 1 ? sScore : sNonScore);
        SetScoreSprite(score2, animScore >= 2 ? sScore : sNonScore);
        SetScoreSprite(score3, animScore >= 3 ? sScore : sNonScore);
        SetScoreSprite(winScore, animScore >= UIArcadeScoreboard.WinCondition ? sWinScore : sNonWinScore);
    }

    public void Show(ArcadeScoreboardPlayerResult result)
    {
        // Reset clears the old name, score and pips and restarts the half-second clock, so the
        // first pip appears 0.5 s after Show.
        Reset();

        SetPlayerName(result.playerName);
        SetScore(result.score);

        Show();
    }

    private void SetScoreSprite(Image image, Sprite sprite)
    {
        // A missing sprite leaves the image's current sprite in place.
        if (image && sprite)
        {
            image.sprite = sprite;
        }
    }

    #region Setters

    public void SetPlayerName(string playerName)
    {
        if (playerNameText)
        {
            playerNameText.text = playerName;
        }
    }

    public void SetScore(int score)
    {
        playerScore = score;
    }

    #endregion

    public void Reset()
    {
        SetPlayerName("");
        SetScore(0);
        ResetDisplay();

        updateTime = Time.time;
    }

    private void ResetDisplay()
    {
        animScore = 0;

        SetScoreSprite(score1, sNonScore);
        SetScoreSprite(score2, sNonScore);
        SetScoreSprite(score3, sNonScore);
        SetScoreSprite(winScore, sNonWinScore);
    }
}
