/*
 * Top game-mode canvas holding the arcade, freemode and utility sub-canvases, each exposed through
 * a getter. On Awake it force-hides freemode and utilities but not the arcade canvas, which
 * force-hides its own children when it wakes.
 */
using UnityEngine;

public class UIPlayerBasedGamemodeCanvas : UIPlayerBasedCanvas
{
    [SerializeField]
    private UIPlayerBasedArcadeCanvas uiArcadeCanvas;

    [SerializeField]
    private UIPlayerBasedFreemodeCanvas uIFreemode;

    [SerializeField]
    private UIPlayerBasedGamemodeUtils uIGamemodeUtils;

    protected override void Awake()
    {
        base.Awake();

        uIFreemode?.ForceHide();

        uIGamemodeUtils?.ForceHide();
    }

    public UIPlayerBasedArcadeCanvas GetUIArcadeCanvas()
    {
        return uiArcadeCanvas;
    }

    public UIPlayerBasedFreemodeCanvas GetUIFreemode()
    {
        return uIFreemode;
    }

    public UIPlayerBasedGamemodeUtils GetUIGamemodeUtils()
    {
        return uIGamemodeUtils;
    }
}
