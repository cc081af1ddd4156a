// The engine's script messages (the engine is not here): each script type's Awake, OnEnable, Start, Update... found
// by reflection at any access level, inherited ones included, as Unity finds them; calls log an exception and go on.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal sealed class Messages
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        static readonly Dictionary<(Type, string), MethodInfo[]> s_Named = new Dictionary<(Type, string), MethodInfo[]>();

        public MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
        public int Order;

        public static Messages For(Type type)
        {
            if (s_Cache.TryGetValue(type, out Messages m))
                return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                FixedUpdate = Find(type, "FixedUpdate"),
                LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit"),
                Order = ((DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true))?.order ?? 0,
            };
            s_Cache[type] = m;
            return m;
        }

        static bool IsEngineBase(Type t) =>
            t == null || t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component) || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object);

        // The most derived method of that name: parameterless ones for the messages.
        static MethodInfo Find(Type type, string name)
        {
            foreach (MethodInfo m in Named(type, name))
            {
                if (m.GetParameters().Length == 0)
                    return m;
            }
            return null;
        }

        static MethodInfo[] Named(Type type, string name)
        {
            if (s_Named.TryGetValue((type, name), out MethodInfo[] found))
                return found;
            var list = new List<MethodInfo>();
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Declared))
                {
                    if (m.Name == name && !m.IsGenericMethodDefinition)
                        list.Add(m);
                }
            }
            found = list.ToArray();
            s_Named[(type, name)] = found;
            return found;
        }

        // A method for SendMessage, Invoke or StartCoroutine(string): one that takes the value, else a parameterless one.
        public static MethodInfo FindMethod(Type type, string name, object value)
        {
            MethodInfo none = null, one = null;
            foreach (MethodInfo m in Named(type, name))
            {
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0 && none == null)
                    none = m;
                else if (ps.Length == 1 && one == null && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value)))
                    one = m;
            }
            return value != null ? one ?? none : none ?? one;
        }

        public static object Call(MethodInfo method, object target, object[] args)
        {
            if (method == null)
                return null;
            // Only TargetInvocationException is caught, so an exception thrown by Invoke itself,
            // such as one for a wrong argument count or type, reaches the caller instead of being
            // logged.
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }
}
