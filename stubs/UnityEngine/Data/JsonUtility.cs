// Stand-in for the Unity engine (data): JsonUtility with Unity's field rules, parsed through System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        // Public instance fields, base class first, in declaration order; no properties. Cached per type (callers may be on worker threads).
        static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, FieldInfo[]> fields = new();
        static FieldInfo[] Fields(Type t) => fields.GetOrAdd(t, t =>
        {
            var chain = new List<Type>();
            for (var c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType) chain.Insert(0, c);
            // Only public fields are taken. Unity's JsonUtility also writes and reads non-public
            // fields marked [SerializeField], which this stub skips on both ToJson and FromJson.
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly).OrderBy(f => f.MetadataToken))
                .Where(f => !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Supported(f.FieldType)).ToArray();
        });
        static Type Element(Type t) => t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, bool> composite = new();
        static bool Composite(Type t) => composite.GetOrAdd(t, t => t.Assembly != typeof(object).Assembly && !t.IsPrimitive && !t.IsEnum && t != typeof(string) && t != typeof(decimal) && Element(t) == null && t.IsDefined(typeof(SerializableAttribute), false));
        static bool Leaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        static bool Supported(Type t) { var e = Element(t); return e != null ? Element(e) == null && (Leaf(e) || Composite(e)) : Leaf(t) || Composite(t); }
        static object Create(Type t) => t == typeof(string) ? "" : Activator.CreateInstance(t, true);

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint ? 0 : -1);
            return sb.ToString();
        }

        static void Line(StringBuilder sb, int depth) { if (depth >= 0) sb.Append('\n').Append(' ', depth * 4); }
        static void WriteObject(StringBuilder sb, object obj, int depth)
        {
            var fields = Fields(obj.GetType());
            sb.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Line(sb, depth < 0 ? -1 : depth + 1);
                WriteString(sb, fields[i].Name); sb.Append(depth < 0 ? ":" : ": ");
                WriteValue(sb, fields[i].FieldType, fields[i].GetValue(obj), depth < 0 ? -1 : depth + 1);
            }
            if (fields.Length > 0) Line(sb, depth);
            sb.Append('}');
        }
        static void WriteValue(StringBuilder sb, Type t, object v, int depth)
        {
            var e = Element(t);
            if (e != null)
            {
                var items = v == null ? new List<object>() : ((IEnumerable)v).Cast<object>().ToList();
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Line(sb, depth < 0 ? -1 : depth + 1);
                    WriteValue(sb, e, items[i], depth < 0 ? -1 : depth + 1);
                }
                if (items.Count > 0) Line(sb, depth);
                sb.Append(']');
            }
            else if (t == typeof(string)) WriteString(sb, (string)v ?? "");
            else if (t == typeof(bool)) sb.Append((bool)v ? "true" : "false");
            else if (t == typeof(float)) Number(sb, ((float)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t == typeof(double)) Number(sb, ((double)v).ToString("R", CultureInfo.InvariantCulture));
            else if (t == typeof(char)) sb.Append((int)(char)v);
            else if (t.IsEnum) sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            else if (t.IsPrimitive) sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            else WriteObject(sb, v ?? RuntimeHelpers.GetUninitializedObject(t), depth);
        }
        static void Number(StringBuilder sb, string s) { sb.Append(s); if (s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0) sb.Append(".0"); }
        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (var c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default: if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4")); else sb.Append(c); break;
                }
            sb.Append('"');
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            var target = Create(type);
            Overwrite(json, ref target);
            return target;
        }
        static void Overwrite(string json, ref object target)
        {
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                Fill(doc.RootElement, target);
            }
        }
        static void Fill(JsonElement json, object target)
        {
            foreach (var f in Fields(target.GetType()))
                if (json.TryGetProperty(f.Name, out var v) && Read(v, f.FieldType, f.GetValue(target), out var value)) f.SetValue(target, value);
        }
        static bool Read(JsonElement v, Type t, object existing, out object value)
        {
            value = null;
            var e = Element(t);
            if (e != null)
            {
                if (v.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (var item in v.EnumerateArray()) items.Add(Read(item, e, null, out var x) ? x : Create(e));
                if (t.IsArray) { var a = Array.CreateInstance(e, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); value = a; }
                else { var list = (IList)Activator.CreateInstance(t); foreach (var x in items) list.Add(x); value = list; }
                return true;
            }
            switch (v.ValueKind)
            {
                case JsonValueKind.String when t == typeof(string): value = v.GetString(); return true;
                case JsonValueKind.True or JsonValueKind.False when t == typeof(bool): value = v.GetBoolean(); return true;
                case JsonValueKind.Number when t.IsEnum: value = Enum.ToObject(t, v.TryGetInt64(out var l) ? l : (long)v.GetDouble()); return true;
                case JsonValueKind.Number when t == typeof(float): value = (float)v.GetDouble(); return true;
                case JsonValueKind.Number when t == typeof(double): value = v.GetDouble(); return true;
                case JsonValueKind.Number when t.IsPrimitive && t != typeof(bool):
                    value = Convert.ChangeType(v.TryGetInt64(out var n) ? n : (long)v.GetDouble(), t == typeof(char) ? typeof(ushort) : t, CultureInfo.InvariantCulture);
                    if (t == typeof(char)) value = (char)(ushort)value;
                    return true;
                case JsonValueKind.Object when Composite(t):
                    value = existing ?? Create(t);
                    Fill(v, value);
                    return true;
            }
            return false;
        }
    }

}
