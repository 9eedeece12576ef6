// Stand-in for UnityEngine.JsonUtility: the public and [SerializeField] fields of [Serializable] types,
// lists, arrays, nested classes and enums (as numbers), as Unity's serializer writes them.
// Reading a UnityEngine.Object field accepts a string: the resource path of an asset or a prefab's name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            // An empty or null JSON string gives null in this stub, unlike Unity, which throws an
            // ArgumentException reporting that the document is empty.
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object target = Activator.CreateInstance(type, true);
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            ReadObject(doc.RootElement, ref target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            using JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            object target = objectToOverwrite;
            ReadObject(doc.RootElement, ref target);
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (ObjectCloner.IsSerialized(f, false) && IsSupported(f.FieldType)) yield return f;
        }

        static bool IsSupported(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSupported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSupported(t.GetGenericArguments()[0]);
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable || t.IsValueType && t.Namespace == "UnityEngine";
        }

        // ------------------------------------------------------------------ writing
        static void WriteObject(Utf8JsonWriter w, object obj)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, 0);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (typeof(Object).IsAssignableFrom(type))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            if (type == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (type.IsEnum) { w.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (type == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (type == typeof(float)) { WriteFloat(w, (float)value); return; }
            if (type == typeof(double)) { w.WriteRawValue(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { w.WriteNumberValue((char)value); return; }
            if (type.IsPrimitive) { w.WriteRawValue(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value != null) foreach (object item in (IEnumerable)value) WriteValue(w, item, element, depth + 1);
                w.WriteEndArray();
                return;
            }
            if (value == null)
            {
                if (depth > 6) { w.WriteStartObject(); w.WriteEndObject(); return; }
                value = Activator.CreateInstance(type, true);
            }
            WriteObject(w, value);
        }

        static void WriteFloat(Utf8JsonWriter w, float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) { w.WriteRawValue("0"); return; }
            w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
        }

        // ------------------------------------------------------------------ reading
        static void ReadObject(JsonElement e, ref object target)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out JsonElement v)) continue;
                f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target)));
            }
        }

        static object ReadValue(JsonElement v, Type type, object existing)
        {
            if (typeof(Object).IsAssignableFrom(type))
                return v.ValueKind == JsonValueKind.String ? Resources.ResolveReference(v.GetString(), type) : existing;
            if (v.ValueKind == JsonValueKind.Null) return type.IsValueType ? existing : null;
            if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText();
            if (type.IsEnum)
            {
                if (v.ValueKind == JsonValueKind.String) return Enum.Parse(type, v.GetString());
                return Enum.ToObject(type, v.GetInt64());
            }
            if (type == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0);
            if (type.IsPrimitive)
            {
                if (type == typeof(float) || type == typeof(double)) return Convert.ChangeType(v.GetDouble(), type, CultureInfo.InvariantCulture);
                return v.TryGetInt64(out long l) ? Convert.ChangeType(l, type, CultureInfo.InvariantCulture) : Convert.ChangeType(Math.Round(v.GetDouble()), type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement item in v.EnumerateArray()) items.Add(ReadValue(item, element, element.IsValueType ? Activator.CreateInstance(element) : null));
                if (type.IsArray)
                {
                    Array a = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i);
                    return a;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in items) list.Add(item);
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            ReadObject(v, ref target);
            return target;
        }
    }
}
