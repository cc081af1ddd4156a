/*
 * Arcade UI canvas singleton that owns one scoreboard and forwards show and hide requests to it,
 * ignoring them when no scoreboard is assigned.
 */
using System;
using UnityEngine;

public class UIArcadeCanvasInstance : UnitySingleton<UIArcadeCanvas>
{

}

[DisallowMultipleComponent]
[UnitySingleton(UnitySingletonAttribute.Type.Instance, true, "Prefabs/UI/Arcade-Canvas", false, true)]
public class UIArcadeCanvas : UICanvas
{
    [SerializeField]
    private UIArcadeScoreboard arcadeScoreboard;

    protected override void Awake()
    {
        base.Awake();

        // Forced hidden at startup so the scoreboard appears only once ShowScoreboard is called.
        arcadeScoreboard?.ForceHide();
    }

    #region Scoreboard

    public void ShowScoreboard(ArcadeScoreboardResults scoreboardResults)
    {
        if (arcadeScoreboard)
        {
            arcadeScoreboard.Show(scoreboardResults);
        }
    }

    public void HideScoreboard()
    {
        if (arcadeScoreboard)
        {
            arcadeScoreboard.Hide();
        }
    }

    public UIArcadeScoreboard GetUIArcadeScoreboard()
    {
        return arcadeScoreboard;
    }

    #endregion
}
