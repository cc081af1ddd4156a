/*
 * Routes pointer clicks on this object to separate left, middle and right UnityEvents, passing
 * this component so that one listener can serve many buttons.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
public class UIButtonExtraClickEvents : MonoBehaviour, IPointerClickHandler
{
    public UnityEvent<UIButtonExtraClickEvents> onLeftClick = new UnityEvent<UIButtonExtraClickEvents>();
    public UnityEvent<UIButtonExtraClickEvents> onMiddleClick = new UnityEvent<UIButtonExtraClickEvents>();
    public UnityEvent<UIButtonExtraClickEvents> onRightClick = new UnityEvent<UIButtonExtraClickEvents>();

    /// <summary>
    /// The EventSystem calls this after a press and release on this object; the event invoked
    /// matches the pointer button that was used.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            onLeftClick.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Middle)
        {
            onMiddleClick.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            onRightClick.Invoke(this);
        }
    }
}
