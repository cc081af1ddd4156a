// Object.Instantiate's copying (the engine is not here), following Unity's serialization rules: the whole hierarchy
// is cloned; a script's public and [SerializeField] fields of serializable types are copied (others keep what the
// constructor gave them, as in Unity), the engine stand-ins' own fields all; references to objects inside the cloned
// hierarchy point at the clone's objects, other references (assets, outside objects) are kept; [Serializable]
// objects, arrays and lists are deep-copied. Awake and OnEnable then run on the clone; Start comes with the next frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    internal sealed class Cloner
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Serializable = new Dictionary<Type, bool>();
        static readonly Dictionary<Type, bool> s_Deep = new Dictionary<Type, bool>();

        readonly Dictionary<object, object> m_Map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        internal static Object Instantiate(Object original, Transform parent, bool worldStays, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (Object.IsNull(original))
                throw new ArgumentException("The Object you want to instantiate is null.");
            var cloner = new Cloner();
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null)
                return cloner.CloneAsset(original);

            var pairs = new List<(object src, object dst)>();
            Transform srcT = source.m_Transform;
            Vector3 worldPos = srcT.position, worldScale = srcT.lossyScale;
            Quaternion worldRot = srcT.rotation;
            GameObject root = cloner.CloneTree(source, pairs);
            root.name = source.name + "(Clone)";
            foreach ((object src, object dst) in pairs)
            {
                BeforeSerialize(src);
                cloner.CopyFields(src, dst, src.GetType());
                if (src is Behaviour b)
                    ((Behaviour)dst).m_Enabled = b.m_Enabled;
            }
            foreach ((object _, object dst) in pairs)
                AfterDeserialize(dst);

            Transform t = root.m_Transform;
            if (parent != null)
            {
                t.Attach(parent);
                if (hasPose)
                    t.SetPositionAndRotation(position, rotation);
                else if (worldStays)
                {
                    t.SetPositionAndRotation(worldPos, worldRot);
                    t.m_LocalScale = CoreMath.Unscale(worldScale, parent.lossyScale);
                }
            }
            else
            {
                root.m_Scene = SceneManager.ActiveHandle;
                if (hasPose)
                    t.SetPositionAndRotation(position, rotation);
                else
                {
                    t.SetPositionAndRotation(worldPos, worldRot);
                    t.m_LocalScale = worldScale;
                }
            }
            if (root.activeInHierarchy)
                Engine.HierarchyActivation(root, true);
            return (Object)cloner.m_Map[original];
        }

        GameObject CloneTree(GameObject src, List<(object, object)> pairs)
        {
            var go = new GameObject(src.name, src.m_Transform is RectTransform)
            {
                m_ActiveSelf = src.m_ActiveSelf,
                tag = src.tag,
                layer = src.layer,
                isStatic = src.isStatic,
            };
            Transform st = src.m_Transform, dt = go.m_Transform;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            m_Map[src] = go;
            m_Map[st] = dt;
            pairs.Add((st, dt));
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed)
                    continue;
                Component d = Engine.CreateComponent(go, c.GetType());
                m_Map[c] = d;
                pairs.Add((c, d));
            }
            foreach (Transform child in st.m_Children)
                CloneTree(child.m_GameObject, pairs).m_Transform.Attach(dt);
            return go;
        }

        Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            var clone = (Object)New(type);
            if (clone.m_InstanceID == 0)
                clone.NewInstanceID();
            m_Map[original] = clone;
            BeforeSerialize(original);
            CopyFields(original, clone, type);
            AfterDeserialize(clone);
            clone.name = original.name + "(Clone)";
            if (clone is ScriptableObject so)
                so.AwakeAndEnable();
            return clone;
        }

        static void BeforeSerialize(object o)
        {
            try
            {
                (o as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        static void AfterDeserialize(object o)
        {
            try
            {
                (o as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // A new script's serialized fields as Unity's serializer leaves them: never null for a string, array, list or
        // [Serializable] class (UnityEvent, AnimationCurve...), nested at most a few levels deep.
        internal static void FillSerializedDefaults(object obj, int depth = 0)
        {
            for (Type t = obj.GetType(); !IsEngineBase(t) && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
            {
                foreach (FieldInfo f in FieldsOf(t))
                {
                    if (f.FieldType.IsValueType || typeof(Object).IsAssignableFrom(f.FieldType) || f.GetValue(obj) != null)
                        continue;
                    object value = f.FieldType == typeof(string) ? string.Empty
                        : f.FieldType.IsArray ? Array.CreateInstance(f.FieldType.GetElementType(), 0)
                        : depth < 7 ? New(f.FieldType) : null;
                    if (value != null && !value.GetType().IsArray && !(value is string) && !(value is IList))
                        FillSerializedDefaults(value, depth + 1);
                    f.SetValue(obj, value);
                }
            }
        }

        static object New(Type type) =>
            type.GetConstructor(Declared, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type);

        static bool IsEngineBase(Type t) =>
            t == null || t == typeof(object) || t == typeof(ValueType) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        void CopyFields(object src, object dst, Type type)
        {
            for (Type t = type; !IsEngineBase(t); t = t.BaseType)
            {
                foreach (FieldInfo f in FieldsOf(t))
                    f.SetValue(dst, Copy(f.GetValue(src)));
            }
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            if (s_Fields.TryGetValue(t, out FieldInfo[] fields))
                return fields;
            var list = new List<FieldInfo>();
            foreach (FieldInfo f in t.GetFields(Declared))
            {
                if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false) || typeof(Delegate).IsAssignableFrom(f.FieldType))
                    continue;
                if (t.IsValueType || t.Assembly == typeof(Object).Assembly)
                    list.Add(f);
                else if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                    list.Add(f);
            }
            fields = list.ToArray();
            s_Fields[t] = fields;
            return fields;
        }

        // What Unity's serializer keeps in a script's field.
        internal static bool IsSerializable(Type t)
        {
            if (s_Serializable.TryGetValue(t, out bool ok))
                return ok;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
                ok = true;
            else if (t.IsArray)
                ok = t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializable(t.GetElementType());
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                ok = IsSerializable(t.GetGenericArguments()[0]);
            else if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
                ok = false;
            else if (t.IsValueType && t.Assembly == typeof(Object).Assembly)
                ok = true;
            else
                ok = !t.IsAbstract && !t.IsInterface && !t.IsGenericTypeDefinition && IsSerializableClass(t);
            s_Serializable[t] = ok;
            return ok;
        }

        // [Serializable], or one of the engine's own classes (AnimationCurve, Gradient...) that Unity serializes natively.
        static bool IsSerializableClass(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal);

        // A value type that holds references (to re-point or copy) is copied field by field.
        static bool NeedsDeep(Type t)
        {
            if (s_Deep.TryGetValue(t, out bool deep))
                return deep;
            s_Deep[t] = false;
            foreach (FieldInfo f in t.GetFields(Declared))
            {
                Type ft = f.FieldType;
                if (!(ft.IsPrimitive || ft.IsEnum || ft == typeof(string) || ft.IsValueType && !NeedsDeep(ft)))
                    deep = true;
            }
            s_Deep[t] = deep;
            return deep;
        }

        object Copy(object value)
        {
            // A null stays null in the clone here. Unity's serializer gives a clone's serialized
            // string an empty string, and its serialized array, list or [Serializable] field an
            // empty new instance.
            if (value == null)
                return null;
            if (value is Object obj)
                return m_Map.TryGetValue(obj, out object mapped) ? mapped : obj;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string || value is Delegate || value is Type)
                return value;
            if (t.IsValueType)
            {
                if (NeedsDeep(t))
                {
                    foreach (FieldInfo f in t.GetFields(Declared))
                        f.SetValue(value, Copy(f.GetValue(value)));
                }
                return value;
            }
            // m_Map sends an object met twice in one Instantiate to the same copy, so two fields
            // sharing a [Serializable] object still share one in the clone, and cycles end.
            // Unity's serializer stores such plain objects by value, so its clone would hold
            // separate copies.
            if (m_Map.TryGetValue(value, out object done))
                return done;
            if (value is Array array)
            {
                if (array.Rank != 1)
                    return array.Clone();
                Type et = t.GetElementType();
                Array copy = Array.CreateInstance(et, array.Length);
                m_Map[value] = copy;
                if (et.IsPrimitive || et.IsEnum || et == typeof(string) || et.IsValueType && !NeedsDeep(et))
                    Array.Copy(array, copy, array.Length);
                else
                {
                    for (int i = 0; i < array.Length; i++)
                        copy.SetValue(Copy(array.GetValue(i)), i);
                }
                return copy;
            }
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                Type[] args = t.GetGenericArguments();
                if (def == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(t, ((IList)value).Count);
                    m_Map[value] = list;
                    foreach (object item in (IList)value)
                        list.Add(Copy(item));
                    return list;
                }
                ConstructorInfo ctor = null;
                if (def == typeof(Dictionary<,>))
                    ctor = t.GetConstructor(new[] { typeof(IDictionary<,>).MakeGenericType(args) });
                else if (def == typeof(HashSet<>))
                    ctor = t.GetConstructor(new[] { typeof(IEnumerable<>).MakeGenericType(args) });
                if (ctor != null)
                    return m_Map[value] = ctor.Invoke(new[] { value });
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
                return value;
            if (IsSerializableClass(t) && !t.IsAbstract)
            {
                object copy = New(t);
                m_Map[value] = copy;
                BeforeSerialize(value);
                CopyFields(value, copy, t);
                AfterDeserialize(copy);
                return copy;
            }
            return value;
        }
    }
}
