// Stands in for UnityEngine.JsonUtility with Unity's serializer rules (see Serialization.cs): public and
// [SerializeField] fields of [Serializable] types, arrays and List<T>, nested serializable classes/structs, enums as
// numbers; no properties, no dictionaries. Null strings are written "", null serializable classes as their defaults;
// fields missing from the JSON keep the values the constructor gave them.
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// ToJson walks the fields that Ser.Fields yields and writes each value by its type. It writes
    /// an Object reference as its instanceID and stops nested objects past depth 10 with {}.
    /// FromJson parses with System.Text.Json and fills an instance from Ser.New, leaving Object
    /// references as they are.
    /// </summary>
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, obj.GetType(), 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            JsonElement root;
            try { root = JsonDocument.Parse(json).RootElement; }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            return Read(root, type, Ser.New(type));
        }

        static void WriteObject(StringBuilder sb, object obj, Type type, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Ser.Fields(type))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, obj == null ? null : f.GetValue(obj), f.FieldType, depth + 1);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type t, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t)) { sb.Append("{\"instanceID\":").Append(v is Object o && o ? o.id : 0).Append('}'); return; }
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (Ser.IsCollection(t))
            {
                sb.Append('[');
                var e = Ser.ElementType(t);
                int i = 0;
                if (v != null) foreach (var x in (IList)v) { if (i++ > 0) sb.Append(','); WriteValue(sb, x, e, depth); }
                sb.Append(']');
                return;
            }
            if (depth > 10) { sb.Append("{}"); return; }
            WriteObject(sb, v, t, depth);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            sb.Append('"');
        }

        // fills obj (a new instance or the current value) with the fields present in e
        static object Read(JsonElement e, Type t, object current)
        {
            if (e.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : (t == typeof(string) ? "" : current);
            if (typeof(Object).IsAssignableFrom(t)) return current;
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t == typeof(bool)) return e.GetBoolean();
            if (t.IsEnum) return e.ValueKind == JsonValueKind.String ? Enum.Parse(t, e.GetString()) : Enum.ToObject(t, e.GetInt64());
            if (t == typeof(float)) return e.GetSingle();
            if (t == typeof(double)) return e.GetDouble();
            if (t.IsPrimitive) return Convert.ChangeType(e.GetDecimal(), t, CultureInfo.InvariantCulture);
            if (Ser.IsCollection(t))
            {
                var et = Ser.ElementType(t);
                var items = new System.Collections.Generic.List<object>();
                foreach (var x in e.EnumerateArray()) items.Add(Read(x, et, null));
                return Ser.MakeCollection(t, items);
            }
            object obj = current ?? Ser.New(t);
            if (e.ValueKind != JsonValueKind.Object) return obj;
            foreach (var f in Ser.Fields(t))
                if (e.TryGetProperty(f.Name, out var v))
                    f.SetValue(obj, Read(v, f.FieldType, f.GetValue(obj)));
            return obj;
        }
    }
}
