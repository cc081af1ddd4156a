/*
 * Arcade canvas that holds the trash-dispenser and rainbow-board sub-canvases. It force-hides both
 * right after the base Awake and hands them out to callers through getters.
 */
using UnityEngine;

public class UIPlayerBasedArcadeCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedTrashDispensorCanvas trashDispensorCanvas;

    [SerializeField]
    private UIPlayerBasedRainbowBoardCanvas rainbowBoardCanvas;

    protected override void Awake()
    {
        base.Awake();

        trashDispensorCanvas?.ForceHide();

        rainbowBoardCanvas?.ForceHide();
    }

    public UIPlayerBasedTrashDispensorCanvas GetPlayerBasedTrashDispensorCanvas()
    {
        return trashDispensorCanvas;
    }

    public UIPlayerBasedRainbowBoardCanvas GetPlayerBasedRainbowBoardCanvas()
    {
        return rainbowBoardCanvas;
    }
}
