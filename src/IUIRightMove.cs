/*
 * Handles right-side navigation axis events and reports the held right direction.
 */
using UnityEngine.EventSystems;

public interface IUIRightMove
{
    void OnUIRightMove(AxisEventData axisEvent);
    UIMoveDirectionHold GetHoldingRightButtonDirection();
}
