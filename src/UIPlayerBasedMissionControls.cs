/*
 * Shows a list of control hints. Show first hides every slot, then fills the first N slots from
 * the given data, where N is capped at the slot count. It then shows the canvas and rebuilds the
 * layout immediately.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerBasedMissionControls : UIPlayerBasedCanvas
{
    [SerializeField] private UIMissionControlsText[] displayControls;
    [SerializeField] private RectTransform layoutRectTransfrom;

    public void Show(params ControlTextData[] textDatas)
    {
        if (textDatas == null) return;
        if (displayControls != null)
        {
            for (int i = 0; i < displayControls.Length; i++)
            {
                displayControls[i].ForceHide();
            }
            // Example: 5 entries with 3 slots gives max 3, so the first three are shown and an
            // error is logged.
            int max = textDatas.Length;
            if (max > displayControls.Length)
            {
                max = displayControls.Length;
                Debug.LogError($"You cannot display more then {max} controls");

            }
            for (int i = 0; i < max; i++)
            {
                displayControls[i].Show(textDatas[i].displayText, textDatas[i].actionName);
            }
        }
        base.Show();
        // Forces the layout rebuild in the same frame so the group fits the entries that were just
        // shown.
        LayoutRebuilder.ForceRebuildLayoutImmediate(layoutRectTransfrom);
    }
}
