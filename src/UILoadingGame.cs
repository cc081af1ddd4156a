/*
 * Loading panel that remembers the selected object when shown and restores it when hidden; Show
 * and Hide ignore repeat calls in the same state.
 */
using UnityEngine;

public class UILoadingGame : UIElement
{
    GameObject previousSelected = null;
    public override void Show()
    {
        if (IsShowing())
        {
            return;
        }

        base.Show();

        previousSelected = GetSelected();
    }

    public override void Hide()
    {
        if (!IsShowing())
        {
            return;
        }

        base.Hide();

        if (previousSelected)
        {
            SetSelected(previousSelected);
            previousSelected = null;
        }
    }
}
