// Stand-in for UnityEngine.EventSystems.EventSystem (Unity UI package): keeps the current selection and sends
// OnDeselect/OnSelect to the handlers of the old and new selected objects, and runs its input module every frame;
// nothing is drawn, so raycasts find nothing.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        private bool m_sendNavigationEvents = true;

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;
        private BaseEventData m_DummyData;

        public static EventSystem current
        {
            get => m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            set
            {
                int index = m_EventSystems.IndexOf(value);
                if (index >= 0)
                {
                    m_EventSystems.RemoveAt(index);
                    m_EventSystems.Insert(0, value);
                }
            }
        }

        public bool sendNavigationEvents { get => m_sendNavigationEvents; set => m_sendNavigationEvents = value; }
        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            m_SelectionGuard = true;
            if (selected != m_CurrentSelected)
            {
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
                m_CurrentSelected = selected;
                ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            }
            m_SelectionGuard = false;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (m_DummyData == null)
            {
                m_DummyData = new BaseEventData(this);
            }
            m_DummyData.Reset();
            SetSelectedGameObject(selected, m_DummyData);
        }

        /// <summary>
        /// Unity fills the list with the hits of every active raycaster, sorted; this stub only
        /// empties it.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }

        /// <summary>
        /// Unity also ticks each module and switches to the first supported one whose
        /// ShouldActivateModule is true, with activate and deactivate calls; this stub just runs
        /// Process on the first active module.
        /// </summary>
        protected virtual void Update()
        {
            if (current != this)
            {
                return;
            }
            foreach (BaseInputModule module in GetComponents<BaseInputModule>())
            {
                if (module.IsActive())
                {
                    module.Process();
                    return;
                }
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            m_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }
    }
}
