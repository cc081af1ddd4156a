// Stand-in for UnityEngine.EventSystems.UIBehaviour (Unity UI package): the MonoBehaviour base of the UI components,
// whose engine messages are virtual so that subclasses override them.
using UnityEngine;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
        }

        protected virtual void OnEnable()
        {
        }

        protected virtual void Start()
        {
        }

        protected virtual void OnDisable()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual bool IsActive() => isActiveAndEnabled;

        public bool IsDestroyed() => this == null;
    }
}
