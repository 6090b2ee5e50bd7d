// Stand-in for UnityEngine.JsonUtility: the fields that Unity serializes (the Cloner's rules), Unity's structs
// by their fields, [Serializable] classes by value, arrays and List<T>, UnityEngine.Object references as
// {"instanceID":N} resolved back through the live objects, [SerializeReference] fields through a "references" block.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity stops writing classes held by value below this depth
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        /// <summary>
        /// Unity throws an ArgumentException when handed an engine object other than a
        /// MonoBehaviour or ScriptableObject. This stub has no such check and writes the serialized
        /// fields of any UnityEngine.Object like those of a plain class.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            JsonWriterOptions options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, NewLine = "\n", Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using MemoryStream stream = new MemoryStream();
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
            {
                new Writer(writer).WriteRoot(obj);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            // Unity also rejects abstract types at this point. This stub rejects only
            // UnityEngine.Object types, so an abstract type goes on to CreateObject.
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            }
            object obj = type.IsValueType ? Activator.CreateInstance(type) : CreateObject(type);
            // For a null or empty json string, this stub still returns a freshly created instance
            // of the type, whereas Unity returns null.
            if (!string.IsNullOrEmpty(json))
            {
                new Reader().ReadRoot(Parse(json), obj);
            }
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (!string.IsNullOrEmpty(json))
            {
                new Reader().ReadRoot(Parse(json), objectToOverwrite);
            }
        }

        static JsonElement Parse(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                return doc.RootElement.Clone();
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // ---- which fields, and how ----
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (!s_Fields.TryGetValue(type, out FieldInfo[] fields))
                {
                    fields = type.IsValueType && type.Assembly == typeof(Object).Assembly
                        ? type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(f => Cloner.Copier.IsSerializableType(f.FieldType)).ToArray()
                        : Cloner.Copier.SerializedFields(type).Where(f => IsManagedReference(f) || Cloner.Copier.IsSerializableType(f.FieldType)).ToArray();
                    s_Fields[type] = fields;
                }
                return fields;
            }
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                return t.GetElementType();
            }
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        static bool IsManagedReference(FieldInfo f)
        {
            Type t = ElementType(f.FieldType) ?? f.FieldType;
            return f.IsDefined(typeof(SerializeReference), true) && !t.IsValueType && t != typeof(string) && !typeof(Object).IsAssignableFrom(t);
        }

        static object CreateObject(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(t);
            }
        }

        sealed class Writer
        {
            readonly Utf8JsonWriter m_Writer;
            readonly Dictionary<object, long> m_Rids = new Dictionary<object, long>(ReferenceEqualityComparer.Instance);
            readonly List<object> m_References = new List<object>();

            internal Writer(Utf8JsonWriter writer)
            {
                m_Writer = writer;
            }

            internal void WriteRoot(object obj)
            {
                m_Writer.WriteStartObject();
                WriteFields(obj, 0);
                if (m_References.Count > 0)
                {
                    m_Writer.WriteStartObject("references");
                    m_Writer.WriteNumber("version", 2);
                    m_Writer.WriteStartArray("RefIds");
                    // the list grows while referenced objects are written
                    for (int i = 0; i < m_References.Count; i++)
                    {
                        object r = m_References[i];
                        Type t = r.GetType();
                        m_Writer.WriteStartObject();
                        m_Writer.WriteNumber("rid", m_Rids[r]);
                        m_Writer.WriteStartObject("type");
                        m_Writer.WriteString("class", t.FullName.Substring(t.Namespace == null ? 0 : t.Namespace.Length + 1).Replace('+', '/'));
                        m_Writer.WriteString("ns", t.Namespace ?? "");
                        m_Writer.WriteString("asm", t.Assembly.GetName().Name);
                        m_Writer.WriteEndObject();
                        m_Writer.WriteStartObject("data");
                        WriteFields(r, 1);
                        m_Writer.WriteEndObject();
                        m_Writer.WriteEndObject();
                    }
                    m_Writer.WriteEndArray();
                    m_Writer.WriteEndObject();
                }
                m_Writer.WriteEndObject();
            }

            void WriteFields(object obj, int depth)
            {
                (obj as ISerializationCallbackReceiver)?.OnBeforeSerialize();
                foreach (FieldInfo f in Fields(obj.GetType()))
                {
                    m_Writer.WritePropertyName(f.Name);
                    WriteValue(f.GetValue(obj), f.FieldType, IsManagedReference(f), depth);
                }
            }

            void WriteValue(object value, Type type, bool managedReference, int depth)
            {
                Type element = ElementType(type);
                if (typeof(Object).IsAssignableFrom(type))
                {
                    m_Writer.WriteStartObject();
                    m_Writer.WriteNumber("instanceID", value is Object o ? o.GetInstanceID() : 0);
                    m_Writer.WriteEndObject();
                }
                else if (type == typeof(string))
                {
                    m_Writer.WriteStringValue((string)value ?? "");
                }
                else if (type == typeof(bool))
                {
                    m_Writer.WriteBooleanValue((bool)value);
                }
                else if (type == typeof(float) || type == typeof(double))
                {
                    double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    if (!double.IsFinite(d))
                    {
                        m_Writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (type == typeof(float))
                    {
                        m_Writer.WriteNumberValue((float)value);
                    }
                    else
                    {
                        m_Writer.WriteNumberValue(d);
                    }
                }
                else if (type == typeof(ulong))
                {
                    m_Writer.WriteNumberValue((ulong)value);
                }
                else if (type.IsPrimitive || type.IsEnum)
                {
                    m_Writer.WriteNumberValue(value is char c ? c : Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
                else if (element != null)
                {
                    m_Writer.WriteStartArray();
                    if (value is IList list)
                    {
                        foreach (object item in list)
                        {
                            WriteValue(item, element, managedReference, depth);
                        }
                    }
                    m_Writer.WriteEndArray();
                }
                else if (managedReference)
                {
                    m_Writer.WriteStartObject();
                    m_Writer.WriteNumber("rid", value == null ? -2 : Rid(value));
                    m_Writer.WriteEndObject();
                }
                else
                {
                    // a class held by value: null is written empty, and read back as a new instance, as in Unity
                    m_Writer.WriteStartObject();
                    if (value != null && depth < MaxDepth)
                    {
                        WriteFields(value, depth + 1);
                    }
                    m_Writer.WriteEndObject();
                }
            }

            long Rid(object value)
            {
                if (!m_Rids.TryGetValue(value, out long rid))
                {
                    rid = 1000 + m_Rids.Count;
                    m_Rids[value] = rid;
                    m_References.Add(value);
                }
                return rid;
            }
        }

        sealed class Reader
        {
            readonly Dictionary<long, object> m_References = new Dictionary<long, object>();

            internal void ReadRoot(JsonElement root, object target)
            {
                if (root.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON parse error: the root is not an object.");
                }
                if (root.TryGetProperty("references", out JsonElement references) && references.ValueKind == JsonValueKind.Object
                    && references.TryGetProperty("RefIds", out JsonElement ids) && ids.ValueKind == JsonValueKind.Array)
                {
                    List<(object, JsonElement)> data = new List<(object, JsonElement)>();
                    foreach (JsonElement item in ids.EnumerateArray())
                    {
                        Type t = item.TryGetProperty("type", out JsonElement type) ? FindType(type) : null;
                        if (t != null && item.TryGetProperty("rid", out JsonElement rid) && rid.TryGetInt64(out long id))
                        {
                            object o = CreateObject(t);
                            m_References[id] = o;
                            data.Add((o, item.TryGetProperty("data", out JsonElement d) ? d : default));
                        }
                    }
                    foreach ((object o, JsonElement d) in data)
                    {
                        ReadFields(d, o);
                    }
                }
                ReadFields(root, target);
            }

            static Type FindType(JsonElement type)
            {
                string Get(string key) => type.ValueKind == JsonValueKind.Object && type.TryGetProperty(key, out JsonElement e) ? e.GetString() : "";
                string ns = Get("ns");
                string full = (string.IsNullOrEmpty(ns) ? "" : ns + ".") + Get("class").Replace('/', '+');
                string asm = Get("asm");
                return AppDomain.CurrentDomain.GetAssemblies()
                    .OrderBy(a => a.GetName().Name == asm ? 0 : 1)
                    .Select(a => a.GetType(full))
                    .FirstOrDefault(t => t != null);
            }

            void ReadFields(JsonElement json, object target)
            {
                if (json.ValueKind != JsonValueKind.Object)
                {
                    return;
                }
                foreach (FieldInfo f in Fields(target.GetType()))
                {
                    if (json.TryGetProperty(f.Name, out JsonElement e) && TryRead(e, f.FieldType, IsManagedReference(f), f.GetValue(target), out object value))
                    {
                        f.SetValue(target, value);
                    }
                }
                (target as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            }

            bool TryRead(JsonElement e, Type type, bool managedReference, object existing, out object value)
            {
                value = null;
                Type element = ElementType(type);
                try
                {
                    if (typeof(Object).IsAssignableFrom(type))
                    {
                        int id = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("instanceID", out JsonElement i) && i.TryGetInt32(out int n) ? n : 0;
                        Object o = id == 0 ? null : Object.FindByInstanceID(id);
                        value = type.IsInstanceOfType(o) ? o : null;
                        return e.ValueKind == JsonValueKind.Object;
                    }
                    if (type == typeof(string))
                    {
                        value = e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText();
                        return true;
                    }
                    if (type == typeof(bool))
                    {
                        value = e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0;
                        return e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False || e.ValueKind == JsonValueKind.Number;
                    }
                    if (type == typeof(float) || type == typeof(double))
                    {
                        double d;
                        if (e.ValueKind == JsonValueKind.Number)
                        {
                            d = e.GetDouble();
                        }
                        else if (!(e.ValueKind == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)))
                        {
                            return false;
                        }
                        value = type == typeof(float) ? (object)(float)d : d;
                        return true;
                    }
                    if (type.IsEnum)
                    {
                        if (e.ValueKind == JsonValueKind.Number)
                        {
                            value = Enum.ToObject(type, e.GetInt64());
                            return true;
                        }
                        return e.ValueKind == JsonValueKind.String && Enum.TryParse(type, e.GetString(), out value);
                    }
                    if (type.IsPrimitive)
                    {
                        if (e.ValueKind != JsonValueKind.Number)
                        {
                            return false;
                        }
                        value = type == typeof(ulong) ? e.GetUInt64() : type == typeof(char) ? (char)e.GetInt32() : Convert.ChangeType(e.GetInt64(), type, CultureInfo.InvariantCulture);
                        return true;
                    }
                    if (element != null)
                    {
                        if (e.ValueKind != JsonValueKind.Array)
                        {
                            return false;
                        }
                        List<object> items = new List<object>();
                        foreach (JsonElement item in e.EnumerateArray())
                        {
                            items.Add(TryRead(item, element, managedReference, null, out object v) ? v : element.IsValueType ? Activator.CreateInstance(element) : null);
                        }
                        IList list = type.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(type);
                        for (int k = 0; k < items.Count; k++)
                        {
                            if (type.IsArray)
                            {
                                list[k] = items[k];
                            }
                            else
                            {
                                list.Add(items[k]);
                            }
                        }
                        value = list;
                        return true;
                    }
                    if (e.ValueKind != JsonValueKind.Object)
                    {
                        return false;
                    }
                    if (managedReference)
                    {
                        long rid = e.TryGetProperty("rid", out JsonElement r) && r.TryGetInt64(out long n) ? n : -2;
                        value = m_References.TryGetValue(rid, out object o) && type.IsInstanceOfType(o) ? o : null;
                        return true;
                    }
                    object target = existing ?? (type.IsValueType ? Activator.CreateInstance(type) : CreateObject(type));
                    ReadFields(e, target);
                    value = target;
                    return true;
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException || ex is InvalidCastException)
                {
                    return false;
                }
            }
        }
    }
}
