// Stand-in for Unity's JsonUtility, written from the game's calls and Unity's serialization rules: the fields
// Unity would serialize (public, or non-public with [SerializeField]; not static, readonly or [NonSerialized]) of
// the object, of nested [Serializable] classes and structs (and Unity's own structs such as Vector3), arrays and
// List<T> of those, primitives, strings and enums (as their numbers). Properties are not serialized; a key the
// JSON lacks leaves its field as it was; a Unity object reference is written as its instance id and not read back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>Unity stops following nested classes past this depth.</summary>
        private const int MaxDepth = 10;

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            // Only an object makes a JSON object; Unity gives "{}" for anything else.
            if (IsPrimitive(type) || ElementOf(type) != null || type.IsArray || typeof(Delegate).IsAssignableFrom(type)) return "{}";
            MemoryStream stream = new MemoryStream();
            JsonWriterOptions options = new JsonWriterOptions
            {
                Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true,
            };
            using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options)) WriteObject(writer, obj, type, 0);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using (JsonDocument doc = Parse(json))
            {
                object target = Create(type);
                return ReadObject(doc.RootElement, target, type, 0);
            }
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using (JsonDocument doc = Parse(json)) ReadObject(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType(), 0);
        }

        private static JsonDocument Parse(string json)
        {
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc;
        }

        // ---- which fields and types ----------------------------------------------------------------------

        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The fields Unity serializes, base class first, each in declaration order.</summary>
        private static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Add(t);
                chain.Reverse();
                var fields = new List<FieldInfo>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        if (!CanSerialize(f.FieldType, true)) continue;
                        fields.Add(f);
                    }
                return s_Fields[type] = fields.ToArray();
            }
        }

        private static bool IsPrimitive(Type t) => t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(string) || t.IsEnum;

        /// <summary>A class or struct written as a JSON object: [Serializable] ones of the game, and Unity's own structs.</summary>
        private static bool IsRecord(Type t)
        {
            if (IsPrimitive(t) || t.IsArray || t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition || t.IsPointer) return false;
            if (typeof(Delegate).IsAssignableFrom(t) || typeof(Object).IsAssignableFrom(t)) return false;
            string ns = t.Namespace ?? "";
            if (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal)) return false;
            if (t.IsValueType && (ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal))) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static Type ElementOf(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        private static bool CanSerialize(Type t, bool collection)
        {
            if (IsPrimitive(t) || typeof(Object).IsAssignableFrom(t)) return true;
            Type element = ElementOf(t);
            if (element != null) return collection && CanSerialize(element, false);
            return IsRecord(t);
        }

        private static object Create(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            }
        }

        // ---- writing --------------------------------------------------------------------------------------

        private static void WriteObject(Utf8JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (FieldInfo f in Fields(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            w.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (t == typeof(float)) { WriteReal((float)value, w); return; }
            if (t == typeof(double)) { WriteReal((double)value, w); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)value); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                Object o = (Object)value;
                w.WriteStartObject();
                w.WriteNumber("instanceID", (object)o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            Type element = ElementOf(t);
            if (element != null)
            {
                w.WriteStartArray();
                if (value != null)
                    foreach (object item in (IEnumerable)value) WriteValue(w, item, element, depth);
                w.WriteEndArray();
                return;
            }
            // A nested class left null is written with its defaults, as Unity makes one.
            if (value == null && depth <= MaxDepth) value = Create(t);
            if (value == null) { w.WriteStartObject(); w.WriteEndObject(); return; }
            WriteObject(w, value, t, depth);
        }

        private static void WriteReal(double v, Utf8JsonWriter w)
        {
            // Not a JSON number: written as a string, which the reader takes back.
            if (double.IsNaN(v) || double.IsInfinity(v)) w.WriteStringValue(v.ToString(CultureInfo.InvariantCulture));
            else w.WriteRawValue(v.ToString("R", CultureInfo.InvariantCulture), true);
        }

        // ---- reading --------------------------------------------------------------------------------------

        private static object ReadObject(JsonElement json, object target, Type type, int depth)
        {
            if (json.ValueKind != JsonValueKind.Object || depth > MaxDepth) return target;
            foreach (FieldInfo f in Fields(type))
            {
                if (!json.TryGetProperty(f.Name, out JsonElement value)) continue;
                if (Read(value, f.FieldType, f.GetValue(target), depth + 1, out object read)) f.SetValue(target, read);
            }
            return target;
        }

        private static bool Read(JsonElement json, Type t, object current, int depth, out object value)
        {
            value = null;
            if (t == typeof(string))
            {
                if (json.ValueKind != JsonValueKind.String) return false;
                value = json.GetString();
                return true;
            }
            if (t == typeof(bool))
            {
                if (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False) value = json.GetBoolean();
                else if (json.ValueKind == JsonValueKind.Number) value = json.GetDouble() != 0;
                return value != null;
            }
            if (t.IsPrimitive || t.IsEnum)
            {
                double number;
                if (json.ValueKind == JsonValueKind.Number) number = json.GetDouble();
                else if (json.ValueKind != JsonValueKind.String || !double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
                if (t == typeof(float)) value = (float)number;
                else if (t == typeof(double)) value = number;
                else if (json.ValueKind == JsonValueKind.Number && json.TryGetInt64(out long whole)) value = Integer(whole, t);
                else if (json.ValueKind == JsonValueKind.Number && t == typeof(ulong) && json.TryGetUInt64(out ulong big)) value = big;
                else if (double.IsNaN(number) || double.IsInfinity(number)) return false;
                else value = Integer((long)number, t);
                return true;
            }
            if (typeof(Object).IsAssignableFrom(t)) return false;
            Type element = ElementOf(t);
            if (element != null)
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (JsonElement item in json.EnumerateArray())
                    items.Add(Read(item, element, null, depth, out object read) ? read : Default(element));
                if (t.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    value = array;
                }
                else
                {
                    IList list = (IList)Create(t);
                    foreach (object item in items) list.Add(item);
                    value = list;
                }
                return true;
            }
            if (json.ValueKind != JsonValueKind.Object) return false;
            value = ReadObject(json, current ?? Create(t), t, depth);
            return true;
        }

        private static object Integer(long v, Type t)
        {
            if (t.IsEnum) return Enum.ToObject(t, v);
            unchecked
            {
                switch (Type.GetTypeCode(t))
                {
                    case TypeCode.SByte: return (sbyte)v;
                    case TypeCode.Byte: return (byte)v;
                    case TypeCode.Int16: return (short)v;
                    case TypeCode.UInt16: return (ushort)v;
                    case TypeCode.Char: return (char)v;
                    case TypeCode.Int32: return (int)v;
                    case TypeCode.UInt32: return (uint)v;
                    case TypeCode.UInt64: return (ulong)v;
                    default: return v;
                }
            }
        }

        private static object Default(Type t) => t.IsValueType ? Create(t) : t == typeof(string) ? "" : IsRecord(t) ? Create(t) : null;
    }
}
