/*
 * A Selectable front for a Slider. Focus is forwarded to the slider, and UI move input changes its
 * value along the slider's own axis, which GetHoldingButtonDirection reports.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UISlider : Selectable, IUIMove
{
    [SerializeField] private Slider slider;
    public void OnUIMove(AxisEventData axisEvent)
    {
        if (slider)
        {
            float value = slider.value;
            switch (slider.direction)
            {
                case Slider.Direction.LeftToRight:
                case Slider.Direction.RightToLeft:
                    // Each call adds the stick component times the frame time, in value units
                    // whatever the slider's range. For example, x of 0.5 at 60 fps adds about
                    // 0.0083 per call.
                    value += (axisEvent.moveVector.x * Time.deltaTime) * 1.0f;
                    break;
                case Slider.Direction.BottomToTop:
                case Slider.Direction.TopToBottom:
                    value += (axisEvent.moveVector.y * Time.deltaTime) * 1.0f;
                    break;
            }
            // The Slider clamps the assigned value to its range and raises its value-changed
            // event.
            slider.value = value;
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        if (slider)
        {
            slider.OnSelect(eventData);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if (slider)
        {
            slider.OnDeselect(eventData);
        }
    }

    public UIMoveDirectionHold GetHoldingButtonDirection()
    {
        // Maps the slider's orientation to the axis being held.
        switch (slider.direction)
        {
            case Slider.Direction.LeftToRight:
            case Slider.Direction.RightToLeft:
                return UIMoveDirectionHold.Horizontal;
            case Slider.Direction.BottomToTop:
            case Slider.Direction.TopToBottom:
                return UIMoveDirectionHold.Vertical;
        }
        return UIMoveDirectionHold.None;
    }
}
