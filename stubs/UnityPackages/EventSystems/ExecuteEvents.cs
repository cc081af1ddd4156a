// Stand-in for UnityEngine.EventSystems.ExecuteEvents (Unity UI package): sends an event to the handler
// interfaces of the active and enabled components on a GameObject (or the first in its parents that has one).
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public static partial class ExecuteEvents
    {
        /// <summary>
        /// Only these five event functions exist here; Unity's others, such as pointerEnterHandler
        /// and cancelHandler, have no ready-made functor in this stub.
        /// </summary>
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, e) => h.OnPointerClick(ValidateEventData<PointerEventData>(e));
        public static EventFunction<ISelectHandler> selectHandler { get; } = (h, e) => h.OnSelect(e);
        public static EventFunction<IDeselectHandler> deselectHandler { get; } = (h, e) => h.OnDeselect(e);
        public static EventFunction<IMoveHandler> moveHandler { get; } = (h, e) => h.OnMove(ValidateEventData<AxisEventData>(e));
        public static EventFunction<ISubmitHandler> submitHandler { get; } = (h, e) => h.OnSubmit(e);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data != null && !(data is T))
            {
                throw new System.ArgumentException($"Invalid type: {data.GetType()} passed to event expecting {typeof(T)}");
            }
            return data as T;
        }

        private static List<T> GetHandlers<T>(GameObject target) where T : IEventSystemHandler
        {
            List<T> handlers = new List<T>();
            if (target == null || !target.activeInHierarchy)
            {
                return handlers;
            }
            List<Component> components = new List<Component>();
            target.GetComponents(components);
            foreach (Component component in components)
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                {
                    handlers.Add(handler);
                }
            }
            return handlers;
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            List<T> handlers = GetHandlers<T>(target);
            foreach (T handler in handlers)
            {
                try
                {
                    functor(handler, eventData);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return handlers.Count > 0;
        }
    }
}
