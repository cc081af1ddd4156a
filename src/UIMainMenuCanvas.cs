/*
 * Root of the main menu. On Awake it hands itself to every UIMainMenuElement below it, so the
 * panels can reach each other and the menu camera, and it exposes calls to show or hide the main
 * menu and arcade lobby panels.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;

public class UIMainMenuInstanceCanvas : UnitySingleton<UIMainMenuCanvas>
{

}

[UnitySingleton(UnitySingletonAttribute.Type.TransitionToDDOL, true,"")]
public class UIMainMenuCanvas : UICanvas
{
    [SerializeField]
    private UIMainMenu uIMainMenu;

    [SerializeField]
    private UIArcadeLobby uiArcadeLobby;


    [SerializeField]
    private MainMenuCamera mainMenuCamera;

    protected override void Awake()
    {
        base.Awake();
        SetupMainmenuUIElements();

        canvasGroup = GetComponent<CanvasGroup>();

        Cursor.visible = true;
    }

    void SetupMainmenuUIElements()
    {
        // Initialize the UIMainMenuElements by passing the
        // UIMainMenuCanvas to each UIMainMenuElement. 
        // This way, we eliminate the need for using
        // SerializeField to assign references outside the Canvas

        UIMainMenuElement[] uimainMenuElement =	GetComponentsInChildren<UIMainMenuElement>(true);

		// The true argument above includes inactive children, so hidden panels get the canvas
		// before they are first shown.
		for(int i = 0; i < uimainMenuElement.Length; ++i)
        {
            UIMainMenuElement mainMenuElement = uimainMenuElement[i];
            mainMenuElement.AssignMainMenuUI(this);
        }
    }

    public void ShowMainMenu()
    {
        if (uIMainMenu)
        {
            uIMainMenu.Show();
        }
    }

    public void HideMainMenu()
    {
        if (uIMainMenu)
        {
            uIMainMenu.Hide();
        }
    }

    public void StartArcadeLobby()
    {
    }

    public void DestoryArcadeLobby()
    {
    }

    public void ShowArcadeLobby()
    {
        uiArcadeLobby?.Show();
    }

    public void HideArcadeLobby()
    {
        uiArcadeLobby?.Hide();
    }

    public UIArcadeLobby GetUIArcadeLobby() { return uiArcadeLobby; }

    public UIMainMenu GetUIMainMenu() { return uIMainMenu; }

    /// <summary>
    /// Returns the serialized camera that UIMainMenuElement.GetMainMenuCamera reads through the
    /// assigned canvas.
    /// </summary>
    public MainMenuCamera GetMainMenuCamera() { return mainMenuCamera; }
}
