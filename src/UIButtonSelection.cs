/*
 * A selectable row with optional left and right arrow Buttons. Left and right UI moves submit the
 * matching arrow. Selection, deselection and the interactable state are mirrored onto both arrows
 * so they change state together with the row. Arrow clicks are forwarded through
 * onLeftButtonClicked and onRightButtonClicked, and onSelect and onDeselect report focus changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class UIButtonSelection : Selectable, IUIMove
{
    public System.Action<UIButtonSelection> onSelect;
    public System.Action<UIButtonSelection> onDeselect;

    [SerializeField] private Button leftButton;
    [SerializeField] private Button rightButton;

    public System.Action onLeftButtonClicked;
    public System.Action onRightButtonClicked;

    protected override void Awake()
    {
        base.Awake();

        if (leftButton)
        {
            // The lambda reads the action when the click happens, so subscribers added after Awake
            // are still reached.
            leftButton.onClick.AddListener(() =>
            {
                onLeftButtonClicked?.Invoke();
            });
        }
        if (rightButton)
        {
            rightButton.onClick.AddListener(() =>
            {
                onRightButtonClicked?.Invoke();
            });
        }
    }

	/// <summary>
	/// Shared by all instances so that no list is allocated on each move; it is cleared before each
	/// use.
	/// </summary>
	private static List<ISubmitHandler> cache = new List<ISubmitHandler>();
    public void OnUIMove(AxisEventData eventData)
    {
        switch (eventData.moveDir)
        {
            case MoveDirection.Left:
                if (leftButton)
                {
	                cache.Clear();
					// Every ISubmitHandler on the arrow is called, so the Button's click and other
					// handlers such as UIButtonSound respond as if the arrow had been submitted.
					leftButton.GetComponents<ISubmitHandler>(cache);
					foreach (var submitHandler in cache)
					{
						submitHandler.OnSubmit(eventData);
					}
                }
                break;
            case MoveDirection.Right:
                if (rightButton)
                {
					cache.Clear();
                    rightButton.GetComponents<ISubmitHandler>(cache);
					foreach (var submitHandler in cache)
					{
						submitHandler.OnSubmit(eventData);
					}
				}
                break;
        }
    }

    /// <summary>
    /// Calls each arrow's own OnSelect so they enter their selected state, while the EventSystem's
    /// selected object stays this row.
    /// </summary>
    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        if (rightButton)
        {
            rightButton.OnSelect(eventData);
        }
        if (leftButton)
        {
            leftButton.OnSelect(eventData);
        }
        onSelect?.Invoke(this);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        if (rightButton)
        {
            rightButton.OnDeselect(eventData);
        }
        if (leftButton)
        {
            leftButton.OnDeselect(eventData);
        }
        onDeselect?.Invoke(this);
    }

    public virtual void SetInteractable(bool bInteractable)
    {
        interactable = bInteractable;
        if (rightButton)
        {
            rightButton.interactable = bInteractable;
        }
        if (leftButton)
        {
            leftButton.interactable = bInteractable;
        }
    }

    /// <summary>
    /// Reports no held move direction for this element.
    /// </summary>
    public UIMoveDirectionHold GetHoldingButtonDirection()
    {
        return UIMoveDirectionHold.None;
    }
}
