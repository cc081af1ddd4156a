/*
 * Defines the contract every option row meets: a Selectable that can apply, discard, show, hide
 * and replay its change event. The public onDirty lets the owning page hear about edits.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


[DisallowMultipleComponent]
public abstract class UIOptionsMenuSettingBase : Selectable, IUIMove
{
    public System.Action onDirty;
    public abstract void ApplyOption();
    public abstract void DiscardOption();
    public abstract void Hide();
    public abstract void Show();
    public abstract void TriggerChanged();
    public void SetShow(bool bShow)
    {
        if (bShow)
        {
            Show();
        }
        else
        {
            Hide();
        }
    }
    public abstract void OnUIMove(AxisEventData axisEvent);
    public abstract UIMoveDirectionHold GetHoldingButtonDirection();
}
