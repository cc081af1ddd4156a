/*
 * Counts down to a shared network timestep, showing whole seconds left and disabling itself when
 * it reaches zero.
 */
using System;
using HawkNetworking;
using UnityEngine;
using UnityEngine.UI;

public class UIArcadeScoreboardCountdown : UIElement
{
    public System.Action onCountDownFinished;

    #region UI

    [SerializeField]
    private Text countDownText;

    #endregion

    #region Values

    private ulong endTime;

    #endregion

    #region Unity Events

    private void Update()
    {
        ulong now = HawkNetworkManager.DefaultInstance.GetTimestep();
        // Times are treated as milliseconds and truncated: StartTimer(5, t) sets endTime to t +
        // 5000, at t + 1200 the 3800 ms left show as 3, and under 1000 ms it shows 0, stops and
        // fires onCountDownFinished once.
        ulong milliseconds = endTime > now ? endTime - now : 0;
        uint time = (uint)(milliseconds / 1000f);

        SetCountTimerText(time);

        if (time <= 0)
        {
            enabled = false;

            onCountDownFinished?.Invoke();
        }
    }

    #endregion

    private void SetCountTimerText(uint time)
    {
        if (countDownText)
        {
            countDownText.text = time.ToString();
        }
    }

    public void StartTimer(uint time, ulong startTimestep)
    {
        endTime = startTimestep + (time * 1000);
        enabled = true;

        SetCountTimerText(time);
    }

    public void StopTimer()
    {
        enabled = false;
    }
}
