/*
 * Handles UI navigation axis events and reports which direction is being held.
 */
using UnityEngine.EventSystems;

public interface IUIMove
{
    void OnUIMove(AxisEventData axisEvent);
    UIMoveDirectionHold GetHoldingButtonDirection();
}
