/*
 * Base for play pages: Awake finds the enclosing UIPlayCanvas, and SetActivePage forwards to it,
 * doing nothing when none exists.
 */
using UnityEngine;

public class UIPlayPage : UIElement
{
    protected UIPlayCanvas playCanvas = null;

    protected override void Awake()
    {
        base.Awake();
        playCanvas = GetComponentInParent<UIPlayCanvas>();
    }

    public void SetActivePage(UIPlayPage page)
    {
        if (playCanvas)
        {
            playCanvas.SetActivePage(page);
        }
    }
}
