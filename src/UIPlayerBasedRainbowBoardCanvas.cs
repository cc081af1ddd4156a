/*
 * Rainbow-board canvas that force-hides its in-game panel on Awake, then shows or hides it on
 * request and hands it to callers. Each call does nothing when no panel is assigned.
 */
using UnityEngine;

public class UIPlayerBasedRainbowBoardCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedRainbowBoardInGame inGameUI;

    protected override void Awake()
    {
        base.Awake();

        inGameUI?.ForceHide();
    }

    public void ShowInGameUI()
    {
        inGameUI?.Show();
    }

    public void HideInGameUI()
    {
        inGameUI?.Hide();
    }

    public UIPlayerBasedRainbowBoardInGame GetUIRainbowBoardInGame()
    {
        return inGameUI;
    }
}
