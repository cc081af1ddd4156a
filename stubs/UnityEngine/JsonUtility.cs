// Stand-in for UnityEngine.JsonUtility (the engine is not here), on Newtonsoft.Json with Unity's rules: the public and
// [SerializeField] fields of serializable types (no properties, no dictionaries, no object references), base class
// fields first; ISerializationCallbackReceiver is called around writing and reading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
                return "";
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(s_Settings).Serialize(writer, obj);
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            // There is no check on the type here: Unity throws an ArgumentException for
            // MonoBehaviour and ScriptableObject types and asks for FromJsonOverwrite, while this
            // stub builds such an object like any other class.
            return JsonConvert.DeserializeObject(json, type, s_Settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null)
                return;
            JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
        }

        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type type)
            {
                // Primitives, strings, arrays, lists, nullables and types in System namespaces
                // keep Newtonsoft's own contracts, so a top-level array, list or primitive is
                // written and read as such here; Unity's JsonUtility works only with an object at
                // the top level.
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsArray || Nullable.GetUnderlyingType(type) != null
                    || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) || type.Namespace?.StartsWith("System") == true)
                    return base.CreateContract(type);
                JsonObjectContract contract = CreateObjectContract(type);
                if (contract.DefaultCreator == null && !type.IsAbstract && !type.IsInterface)
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(type);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(type))
                {
                    contract.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    contract.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return contract;
            }

            protected override List<MemberInfo> GetSerializableMembers(Type type)
            {
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                    && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    chain.Insert(0, t);
                var members = new List<MemberInfo>();
                var names = new HashSet<string>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false)
                            && !typeof(Object).IsAssignableFrom(f.FieldType) && Cloner.IsSerializable(f.FieldType) && names.Add(f.Name))
                            members.Add(f);
                    }
                }
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }
        }
    }
}
