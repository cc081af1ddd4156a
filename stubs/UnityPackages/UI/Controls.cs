// Stand-in for UnityEngine.UI.Button, Slider, Scrollbar, ScrollRect and InputField (Unity UI package): they keep their
// values and raise their UnityEvents for real, so menus can be driven from tests; nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable())
            {
                return;
            }
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                Press();
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            // Unity's Button then shows its pressed state and fades back over the transition's
            // fade time; this stub only raises onClick.
            Press();
        }
    }

    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        [Serializable]
        public partial class SliderEvent : UnityEvent<float>
        {
        }

        private Direction m_Direction = Direction.LeftToRight;
        private float m_MinValue;
        private float m_MaxValue = 1f;
        private float m_Value;
        private SliderEvent m_OnValueChanged = new SliderEvent();

        public Direction direction { get => m_Direction; set => m_Direction = value; }
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, true); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, true); } }
        public virtual float value { get => m_Value; set => Set(value, true); }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        // Clamped to [minValue, maxValue] (either way round); the event is raised only when the value changes.
        protected virtual void Set(float input, bool sendCallback)
        {
            // Unity's Mathf.Clamp keeps reversed bounds as given: with min 1 and max 0, an input
            // of 0.5 gives 1 there but 0.5 here; wholeNumbers rounding is also absent.
            float lo = Math.Min(m_MinValue, m_MaxValue);
            float hi = Math.Max(m_MinValue, m_MaxValue);
            float newValue = Math.Clamp(input, lo, hi);
            if (m_Value == newValue)
            {
                return;
            }
            m_Value = newValue;
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(newValue);
            }
        }
    }

    public partial class Scrollbar : Selectable
    {
        private float m_Value;

        /// <summary>
        /// Unity's Scrollbar also raises onValueChanged and snaps to numberOfSteps; this stub only
        /// clamps and stores.
        /// </summary>
        public float value { get => m_Value; set => m_Value = Math.Clamp(value, 0f, 1f); }
    }

    public partial class ScrollRect : UIBehaviour
    {
        private RectTransform m_Content;
        private bool m_Vertical = true;
        private float m_ScrollSensitivity = 1f;
        private Vector2 m_NormalizedPosition;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }

        // Nothing is laid out, so the scroll position is held as set.
        public Vector2 normalizedPosition { get => m_NormalizedPosition; set => m_NormalizedPosition = value; }
        public float verticalNormalizedPosition
        {
            get => m_NormalizedPosition.y;
            set => m_NormalizedPosition = new Vector2(m_NormalizedPosition.x, value);
        }
    }

    public partial class InputField : Selectable
    {
        [Serializable]
        public partial class OnChangeEvent : UnityEvent<string>
        {
        }

        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
    }
}
