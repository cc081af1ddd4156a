/*
 * Entry page of the play menu. Tutorial goes through PlaySlotSelectionSystem and then calls Play
 * with false, WobblyIsland and true. Solo uses the _HostOwnIfTutorial flow and calls Play with
 * false and WobblyIsland. Online switches to onlinePage through the parent canvas, and Back shows
 * the main menu.
 */
using UnityEngine;

public class UIPlayPick : UIPlayPage
{
    [SerializeField] private UIPlayPage onlinePage = null;

    public void OnTutorialButtonClicked()
    {
        UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem(
            () =>
            {
                if (UnitySingleton<GameInstance>.Instance)
                {
                    UnitySingleton<GameInstance>.Instance.Play(false, LoadScene.WobblyIsland, true);
                }
            }
        );
    }

    public void OnSoloButtonClicked()
    {
        UnitySingleton<UISaveSystemCanvas>.Instance.PlaySlotSelectionSystem_HostOwnIfTutorial(
            () =>
            {
                if (UnitySingleton<GameInstance>.Instance)
                {
                    UnitySingleton<GameInstance>.Instance.Play(false, LoadScene.WobblyIsland);
                }
            }
        );
    }

    public void OnPlayOnlineClicked()
    {
        SetActivePage(onlinePage);
    }

    public void OnArcadeButtonClicked()
    {

    }

    public void OnBackButtonClicked()
    {
        // Only the main menu is shown; this page and its canvas are not hidden here.
        UnitySingleton<UIMainMenuCanvas>.Instance?.GetUIMainMenu()?.Show();
    }
}
