// Stand-in for Unity's JsonUtility, with Unity's rules: public and [SerializeField] instance fields
// (not readonly, not [NonSerialized]), of primitive, enum (as a number), string, Unity struct,
// [Serializable] class or struct type, or an array or List of these; no properties, no dictionaries;
// a null string, list or serializable class is written as "", [] or its defaults.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return string.Empty;
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Any type gets a fresh instance here, including types derived from Object; Unity's
            // FromJson throws an ArgumentException for MonoBehaviour and ScriptableObject types,
            // which must go through FromJsonOverwrite.
            object obj = Activator.CreateInstance(type, true);
            Overwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (!string.IsNullOrEmpty(json)) Overwrite(json, objectToOverwrite);
        }

        private static void Overwrite(string json, object obj)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadInto(doc.RootElement, obj, 0);
            }
        }

        // ---- which fields ----

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    if (Serializable(f.FieldType)) yield return f;
                }
            }
        }

        private static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

        private static Type ElementOf(Type t) =>
            t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        private static bool Serializable(Type t)
        {
            var element = ElementOf(t);
            if (element != null) return ElementOf(element) == null && Serializable(element);
            if (IsLeaf(t)) return true;
            // Fields that hold a UnityEngine.Object are left out of the JSON entirely here, while
            // Unity writes them as an object carrying the referenced instance's instanceID.
            if (typeof(Object).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(IDictionary).IsAssignableFrom(t);
        }

        // ---- writing ----

        private static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', depth * 4);
        }

        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (depth >= MaxDepth && !IsLeaf(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object value, Type type, bool pretty, int depth)
        {
            var element = ElementOf(type);
            if (element != null)
            {
                sb.Append('[');
                int n = 0;
                if (value is IList list)
                {
                    foreach (var item in list)
                    {
                        if (n++ > 0) sb.Append(',');
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, item, element, pretty, depth + 1);
                    }
                }
                if (n > 0) Indent(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            if (type == typeof(string)) { WriteString(sb, (string)value ?? string.Empty); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { sb.Append((int)(char)value); return; }
            if (type == typeof(float)) { sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (IsLeaf(type)) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            WriteObject(sb, value ?? Activator.CreateInstance(type, true), pretty, depth);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading ----

        private static void ReadInto(JsonElement e, object obj, int depth)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out var v)) continue;
                object current = f.GetValue(obj);
                object read = Read(v, f.FieldType, current, depth + 1);
                if (read != null || !f.FieldType.IsValueType) f.SetValue(obj, read ?? current);
            }
        }

        private static object Read(JsonElement v, Type type, object current, int depth)
        {
            var element = ElementOf(type);
            if (element != null)
            {
                var items = new List<object>();
                if (v.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in v.EnumerateArray()) items.Add(Read(item, element, null, depth + 1) ?? Default(element));
                }
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in items) list.Add(item);
                return list;
            }
            if (type == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? current : v.GetRawText();
            if (type == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
            if (IsLeaf(type))
            {
                double d;
                if (v.ValueKind == JsonValueKind.Number) d = v.GetDouble();
                else if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                else return null;
                if (type.IsEnum) return Enum.ToObject(type, (long)d);
                if (type == typeof(long) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l)) return l;
                if (type == typeof(ulong) && v.ValueKind == JsonValueKind.Number && v.TryGetUInt64(out ulong ul)) return ul;
                if (type == typeof(char)) return (char)(int)d;
                if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                return Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
            }
            if (v.ValueKind != JsonValueKind.Object) return null;
            object target = current ?? Activator.CreateInstance(type, true);
            if (depth < MaxDepth) ReadInto(v, target, depth);
            return target;
        }

        private static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? string.Empty : null;
    }
}
