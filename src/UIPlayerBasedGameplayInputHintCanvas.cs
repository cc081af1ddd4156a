/// <summary>
/// Manages a fixed pool of hint slots found among its children. Awake moves each slot to the end of
/// its sibling list and hides it. SetHints fills the first slots with hint data and shows them,
/// hides the rest, and rebuilds the layout only when some slot's visibility actually changed.
/// </summary>
public class UIPlayerBasedGameplayInputHintCanvas : UIPlayerBasedCanvas
{
    [UnityEngine.SerializeField]
    private UnityEngine.RectTransform layoutTransform;
    private System.Collections.Generic.List<UIPlayerBasedGameplayInputHint> hintSlots = new System.Collections.Generic.List<UIPlayerBasedGameplayInputHint>();
    protected override void Awake()
    {
        base.Awake();
        this.GetComponentsInChildren<UIPlayerBasedGameplayInputHint>(this.hintSlots);
        int index = 0;
        for (int count = this.hintSlots.Count; index < count; ++index)
        {
            UIPlayerBasedGameplayInputHint hintSlot = this.hintSlots[index];
            // Each slot is moved to the end in list order, so the slots end up after their
            // siblings in that same order.
            hintSlot.transform.SetAsLastSibling();
            hintSlot.ForceHide();
        }
    }
    public void SetHints(System.Collections.Generic.List<InputHintData> hints)
    {
        int shownCount;
        // More hints than slots logs an error and shows only as many hints as there are slots. For
        // example, 5 hints with 3 slots shows the first 3.
        if (hints.Count <= this.hintSlots.Count)
        {
            shownCount = hints.Count;
        }
        else
        {
            shownCount = this.hintSlots.Count;
            UnityEngine.Debug.LogError("Out of HintSlots!");
        }
        bool bVisibilityChanged = false;
        for (int index = 0; index < shownCount; ++index)
        {
            UIPlayerBasedGameplayInputHint hintSlot = this.hintSlots[index];
            InputHintData hint = hints[index];
            hintSlot.Set(hint);
            // Checked before Show, so a hidden-to-shown change is detected.
            if (!bVisibilityChanged && !hintSlot.IsShowing())
                bVisibilityChanged = true;
            hintSlot.Show();
        }
        int hiddenIndex = shownCount;
        for (int slotCount = this.hintSlots.Count; hiddenIndex < slotCount; ++hiddenIndex)
        {
            UIPlayerBasedGameplayInputHint hintSlot = this.hintSlots[hiddenIndex];
            // Checked before Hide, so a shown-to-hidden change is detected.
            if (!bVisibilityChanged && hintSlot.IsShowing())
                bVisibilityChanged = true;
            hintSlot.Hide();
        }
        // Changes to text or glyph alone, with no visibility change, do not trigger a layout
        // rebuild.
        if (!bVisibilityChanged || !this.layoutTransform)
            return;
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(this.layoutTransform);
    }
}
