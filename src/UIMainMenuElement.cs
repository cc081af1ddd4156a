/*
 * Base for main menu panels: it holds the canvas that UIMainMenuCanvas assigns in its Awake and
 * returns that canvas's camera, or null while no canvas is assigned.
 */
using UnityEngine;

public class UIMainMenuElement : UIElement
{
    private UIMainMenuCanvas mainMenuCanvas;

    public void AssignMainMenuUI(UIMainMenuCanvas mainMenuCanvas)
    {
        this.mainMenuCanvas = mainMenuCanvas;
    }

    public UIMainMenuCanvas GetUIMainMenuCanvas()
    {
        return mainMenuCanvas;
    }

    public MainMenuCamera GetMainMenuCamera()
    {
        MainMenuCamera mChosenCamera = null;

        if (mainMenuCanvas)
        {
            mChosenCamera = mainMenuCanvas.GetMainMenuCamera();
        }

        return mChosenCamera;
    }
}
