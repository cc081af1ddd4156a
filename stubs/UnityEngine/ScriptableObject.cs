// Stand-in for UnityEngine.ScriptableObject (the engine is not here): CreateInstance makes one and calls its Awake and
// OnEnable (found by reflection); Destroy calls OnDisable and OnDestroy. Live ones are found by FindObjectsOfType.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class ScriptableObject : Object
    {
        bool m_Enabled;

        public ScriptableObject()
        {
            Engine.RegisterAsset(this);
        }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("Instance of " + type + " couldn't be created.");
                return null;
            }
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Cloner.FillSerializedDefaults(so);
            so.AwakeAndEnable();
            return so;
        }


        internal void AwakeAndEnable()
        {
            Messages msg = Messages.For(GetType());
            Messages.Call(msg.Awake, this, null);
            if (m_Destroyed || m_Enabled)
                return;
            m_Enabled = true;
            Messages.Call(msg.OnEnable, this, null);
        }

        internal void Disable()
        {
            if (!m_Enabled)
                return;
            m_Enabled = false;
            Messages.Call(Messages.For(GetType()).OnDisable, this, null);
        }
    }
}
