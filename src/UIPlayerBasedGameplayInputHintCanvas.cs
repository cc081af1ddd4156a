public class UIPlayerBasedGameplayInputHintCanvas : UIPlayerBasedCanvas
{
    [UnityEngine.SerializeField]
    private UnityEngine.RectTransform layoutTransform;
    private System.Collections.Generic.List<UIPlayerBasedGameplayInputHint> hintSlots = new System.Collections.Generic.List<UIPlayerBasedGameplayInputHint>();
    protected override void Awake()
    {
        base.Awake();
        // Slots are taken in hierarchy order, and moving each one to last sibling keeps that order
        // while putting the slots after any other children.
        this.GetComponentsInChildren<UIPlayerBasedGameplayInputHint>(this.hintSlots);
        int index = 0;
        for (int count = this.hintSlots.Count; index < count; ++index)
        {
            UIPlayerBasedGameplayInputHint hintSlot = this.hintSlots[index];
            hintSlot.transform.SetAsLastSibling();
            hintSlot.ForceHide();
        }
    }
    public void SetHints(System.Collections.Generic.List<InputHintData> hints)
    {
        int count1;
        // Extra hints beyond the slot count are dropped and an error is logged; only the first
        // slots.Count hints are shown.
        if (hints.Count <= this.hintSlots.Count)
        {
            count1 = hints.Count;
        }
        else
        {
            count1 = this.hintSlots.Count;
            UnityEngine.Debug.LogError("Out of HintSlots!");
        }
        // Set when any slot changes visibility, so the layout is only rebuilt when the set of
        // visible slots changes, not when text changes.
        bool flag = false;
        for (int index = 0; index < count1; ++index)
        {
            UIPlayerBasedGameplayInputHint hintSlot = this.hintSlots[index];
            InputHintData hint = hints[index];
            hintSlot.Set(hint);
            if (!flag && !hintSlot.IsShowing())
                flag = true;
            hintSlot.Show();
        }
        int index1 = count1;
        for (int count2 = this.hintSlots.Count; index1 < count2; ++index1)
        {
            UIPlayerBasedGameplayInputHint hintSlot = this.hintSlots[index1];
            if (!flag && hintSlot.IsShowing())
                flag = true;
            hintSlot.Hide();
        }
        if (!flag || !this.layoutTransform)
            return;
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(this.layoutTransform);
    }
}
