// Stands in for Unity's serializer rules, shared by Instantiate, the layout loader and JsonUtility:
// serialized are non-static, non-readonly, non-[NonSerialized] fields that are public or [SerializeField], of a
// supported type (primitive, string, enum, UnityEngine.Object reference, [Serializable] class/struct, T[] and List<T>
// of those; no dictionaries, no nested collections). The stand-in's own classes have every such field serialized
// (their state is native in Unity), whatever its visibility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Ser
    {
        static readonly Dictionary<Type, FieldInfo[]> cache = new Dictionary<Type, FieldInfo[]>();
        internal static readonly Assembly standIn = typeof(Object).Assembly;

        internal static FieldInfo[] Fields(Type type)
        {
            if (cache.TryGetValue(type, out var result)) return result;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                var declared = new List<FieldInfo>();
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Supported(f.FieldType)
                        && (f.IsPublic || t.Assembly == standIn || f.IsDefined(typeof(SerializeField), false)))
                        declared.Add(f);
                list.InsertRange(0, declared);
            }
            return cache[type] = list.ToArray();
        }

        internal static bool IsCollection(Type t) => t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));

        internal static bool Supported(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Events.UnityEventBase).IsAssignableFrom(t)) return !t.IsAbstract;
            if (t.IsArray) return t.GetArrayRank() == 1 && !IsCollection(t.GetElementType()) && Supported(t.GetElementType());
            if (IsCollection(t)) return !IsCollection(t.GetGenericArguments()[0]) && Supported(t.GetGenericArguments()[0]);
            if (t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static object New(Type t)
        {
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        internal static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        internal static object Copy(object v, Type t, Func<Object, Object> remap, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return remap(o);
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (IsCollection(t))
            {
                var e = ElementType(t);
                var src = (IList)v;
                var items = new List<object>();
                foreach (var x in src) items.Add(Copy(x, e, remap, depth));
                return MakeCollection(t, items);
            }
            if (depth > 10) return null;
            var n = New(t);
            CopyInto(v, n, remap, depth + 1);
            return n;
        }

        internal static object MakeCollection(Type t, List<object> items)
        {
            var e = ElementType(t);
            IList r = t.IsArray ? Array.CreateInstance(e, items.Count) : (IList)Activator.CreateInstance(t);
            for (int i = 0; i < items.Count; i++)
                if (t.IsArray) r[i] = items[i]; else r.Add(items[i]);
            return r;
        }

        internal static void CopyInto(object src, object dst, Func<Object, Object> remap, int depth)
        {
            foreach (var f in Fields(src.GetType()))
                f.SetValue(dst, Copy(f.GetValue(src), f.FieldType, remap, depth));
        }

        /// <summary>What Unity's serializer leaves instead of null: "" for strings, empty collections, new instances of serializable classes.</summary>
        internal static void FillNulls(object obj, int depth)
        {
            if (depth > 7) return;
            foreach (var f in Fields(obj.GetType()))
                f.SetValue(obj, Filled(f.GetValue(obj), f.FieldType, depth));
        }
        static object Filled(object v, Type t, int depth)
        {
            if (typeof(Object).IsAssignableFrom(t) || t.IsPrimitive || t.IsEnum) return v;
            if (t == typeof(string)) return v ?? "";
            if (IsCollection(t))
            {
                if (v == null) return MakeCollection(t, new List<object>());
                var list = (IList)v;
                for (int i = 0; i < list.Count; i++) list[i] = Filled(list[i], ElementType(t), depth);
                return v;
            }
            v = v ?? New(t);
            FillNulls(v, depth + 1);
            return v;
        }
    }
}
