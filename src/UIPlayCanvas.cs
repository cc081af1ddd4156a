/*
 * Shows the play menu's pages one at a time. Show hides the main menu and arcade lobby, moves the
 * main menu camera to its play position, force-hides every child UIPlayPage and activates the
 * first one. SetActivePage hides the current page before showing the new one.
 */
using UnityEngine;

/// <summary>
/// Empty subclass of UnitySingleton&lt;UIPlayCanvas&gt; with no members.
/// </summary>
public class UIPlayCanvasInstance : UnitySingleton<UIPlayCanvas>
{

}

[UnitySingletonAttribute(UnitySingletonAttribute.Type.Local2, true, "")]
public class UIPlayCanvas : UICanvas
{
    [SerializeField] private MainMenuCamera mainMenuCamera = null;

    private UIPlayPage activePage = null;

    public override void Show()
    {
        base.Show();

        if (UnitySingleton<UIMainMenuCanvas>.Instance)
        {
            UnitySingleton<UIMainMenuCanvas>.Instance.GetUIArcadeLobby()?.Hide();
            UnitySingleton<UIMainMenuCanvas>.Instance.GetUIMainMenu()?.Hide();
        }

        if (mainMenuCamera)
        {
            mainMenuCamera.GoToPlay();
        }

        // By default GetComponentsInChildren skips inactive objects, so only pages on active
        // GameObjects are found.
        UIPlayPage[] pages = GetComponentsInChildren<UIPlayPage>();
        foreach (UIPlayPage page in pages)
        {
            page.ForceHide();
        }

        // With no pages found, activePage keeps whatever it held before.
        if (pages.Length > 0)
        {
            SetActivePage(pages[0]);
        }
    }

    public void SetActivePage(UIPlayPage page)
    {
        // Passing null only hides the current page.
        if (activePage)
        {
            activePage.Hide();
        }

        activePage = page;

        if (activePage)
        {
            activePage.Show();
        }
    }
}
