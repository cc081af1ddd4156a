// Stand-in for UnityEditor.Events.UnityEventTools (the editor is not here): the start, building the prefabs as the
// inspector would, gives an event a persistent listener, a call to a method of an object that is serialized with the
// event.
using System;
using UnityEngine.Events;

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        /// <summary>Adds a persistent call to call's method (without parameters) on its target object.</summary>
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call)
        {
            if (!(call.Target is UnityEngine.Object target))
            {
                throw new ArgumentException("Could not register callback " + call.Method.Name + " on " + call.Target + ". The class "
                    + call.Method.DeclaringType + " does not derive from UnityEngine.Object");
            }
            unityEvent.AddPersistent(target, call.Method.Name);
        }
    }
}
