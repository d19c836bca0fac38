// Stand-in for the Unity engine API (not Unity's code): JsonUtility handed on to Newtonsoft.Json
// with Unity's rules: public and [SerializeField] fields only, nested [Serializable] types, lists and
// arrays, enums as numbers, missing keys keep what the object holds. A UnityEngine.Object field is
// read from the path of a Resources asset (a string) or, for a ScriptableObject, an inline object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Serialises through Newtonsoft.Json with a contract resolver that picks fields the way
    /// Unity's serializer does. For each class from the engine base type down, it takes declared
    /// fields that are public or [SerializeField], not readonly, and of a serializable type. Null
    /// strings, arrays and lists are written as empty values.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            NullValueHandling = NullValueHandling.Ignore,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter();
            using (var writer = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(s_settings).Serialize(writer, obj);
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            try { return JsonConvert.DeserializeObject(json, type, s_settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            try { JsonConvert.PopulateObject(json, objectToOverwrite, s_settings); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            Type element = t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null)
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (t.IsArray || element != null)
                return element != null && !element.IsArray && !(element.IsGenericType && element.GetGenericTypeDefinition() == typeof(List<>))
                    && IsSerializable(element);
            if (t.IsGenericTypeDefinition || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace == "UnityEngine") return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericType && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            private static readonly UnityObjectConverter s_objectConverter = new UnityObjectConverter();

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var chain = new List<Type>();
                for (Type t = objectType; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject)
                     && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    chain.Insert(0, t);
                var members = new List<MemberInfo>();
                // A compiler-generated backing field is never taken, even one marked [field:
                // SerializeField]. Unity does serialise such a field under its backing-field name.
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.Name.Contains("<")
                            && (f.IsPublic || f.IsDefined(typeof(SerializeField), true)) && IsSerializable(f.FieldType))
                            members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.Ignored = false;
                Type t = ((FieldInfo)member).FieldType;
                Type element = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : null;
                if (typeof(Object).IsAssignableFrom(t)) p.Converter = s_objectConverter;
                else if (element != null && typeof(Object).IsAssignableFrom(element)) p.ItemConverter = s_objectConverter;
                // Only strings, arrays and lists get EmptyForNull. A null field of a nested
                // [Serializable] class is therefore left out of the output by
                // NullValueHandling.Ignore, whereas Unity writes it as an object of default
                // values.
                if (t == typeof(string) || t.IsArray || element != null) p.ValueProvider = new EmptyForNull(p.ValueProvider, t);
                return p;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsPrimitive || objectType.IsEnum || objectType == typeof(string) || objectType.IsArray
                    || (objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
                    || !(objectType.Namespace == "UnityEngine" || IsSerializable(objectType)))
                    return base.CreateContract(objectType);
                JsonObjectContract c = CreateObjectContract(objectType);
                if (typeof(ScriptableObject).IsAssignableFrom(objectType)) c.DefaultCreator = () => ScriptableObject.CreateInstance(objectType);
                else if (c.DefaultCreator == null && !objectType.IsAbstract) c.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                return c;
            }
        }

        /// <summary>Unity writes a null string as "" and a null list or array as empty.</summary>
        private sealed class EmptyForNull : IValueProvider
        {
            private readonly IValueProvider _inner;
            private readonly Type _type;

            public EmptyForNull(IValueProvider inner, Type type) { _inner = inner; _type = type; }

            public void SetValue(object target, object value) => _inner.SetValue(target, value);

            public object GetValue(object target)
            {
                object v = _inner.GetValue(target);
                if (v != null) return v;
                if (_type == typeof(string)) return "";
                return _type.IsArray ? Array.CreateInstance(_type.GetElementType(), 0) : Activator.CreateInstance(_type);
            }
        }

        /// <summary>A UnityEngine.Object held by a field: a Resources path, an inline ScriptableObject, or an instanceID.</summary>
        private sealed class UnityObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var o = value as Object;
                string path = (o as TextAsset)?._resourcePath ?? (o != null ? Resources.PathOf(o) : null);
                if (path != null) { writer.WriteValue(path); return; }
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(o == null ? 0 : o.GetInstanceID());
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                if (token.Type == JTokenType.String) return Resources.Load((string)token, objectType);
                if (!(token is JObject jo) || jo.Property("instanceID") != null || !typeof(ScriptableObject).IsAssignableFrom(objectType))
                    return null;
                ScriptableObject so = ScriptableObject.CreateInstance(objectType);
                using (JsonReader r = jo.CreateReader()) serializer.Populate(r, so);
                if (jo["name"] is JValue n && n.Type == JTokenType.String) so.name = (string)n;
                return so;
            }
        }
    }
}
