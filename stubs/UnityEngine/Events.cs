// Stands in for UnityEngine.Events: UnityAction, UnityEventBase with persistent listeners (target, method and one
// argument, as set in the inspector, i.e. in a layout file), UnityEvent and UnityEvent<T0>.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine.Events
{
    /// <summary>
    /// Persistent listeners are kept as a target, a method name, an argument mode and one saved
    /// argument. On each invoke, InvokeAll looks the method up again by reflection, using the types
    /// that mode implies, and calls it, turning an int into the enum the parameter wants. A method
    /// that cannot be found is logged and skipped. Only after all persistent listeners does it call
    /// the runtime delegates, which AddListener and RemoveListener keep in a separate list.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }

    [Serializable]
    internal class PersistentCall
    {
        public Object target;
        public string methodName;
        public PersistentListenerMode mode;
        public Object objectArgument;
        public int intArgument;
        public float floatArgument;
        public string stringArgument;
        public bool boolArgument;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        List<PersistentCall> m_calls = new List<PersistentCall>();
        [NonSerialized] internal readonly List<Delegate> runtime = new List<Delegate>();

        protected abstract Type[] ArgumentTypes { get; }

        public void RemoveAllListeners() => runtime.Clear();

        // a method by name whose parameters are accepted (null: any parameter of a kind the inspector offers)
        static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            for (var t = type; t != null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length != parameters.Length) continue;
                    bool ok = true;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        Type p = ps[i].ParameterType;
                        ok &= parameters[i] == null ? p.IsPrimitive || p.IsEnum || p == typeof(string) || typeof(Object).IsAssignableFrom(p)
                            : parameters[i] == typeof(int) ? p == typeof(int) || p.IsEnum
                            : p.IsAssignableFrom(parameters[i]);
                    }
                    if (ok) return m;
                }
            return null;
        }
        internal static Type OneArgument(Type type, string name) => Find(type, name, new Type[] { null })?.GetParameters()[0].ParameterType;

        /// <summary>Adds a persistent listener; arg is an int/long/double/float/string/bool/Object, or none (hasArg false).
        /// The mode follows the method's parameter, as the inspector offers it.</summary>
        internal void AddPersistentListener(Object target, string methodName, object arg, bool hasArg)
        {
            var call = new PersistentCall { target = target, methodName = methodName, stringArgument = "" };
            Type type = target.GetType();
            if (!hasArg)
                call.mode = Find(type, methodName, Type.EmptyTypes) != null ? PersistentListenerMode.Void : PersistentListenerMode.EventDefined;
            else
            {
                Type p = OneArgument(type, methodName) ?? throw new ArgumentException("No method " + type.Name + "." + methodName + " with one argument");
                if (p == typeof(int) || p.IsEnum) { call.mode = PersistentListenerMode.Int; call.intArgument = Convert.ToInt32(arg); }
                else if (p == typeof(float)) { call.mode = PersistentListenerMode.Float; call.floatArgument = Convert.ToSingle(arg); }
                else if (p == typeof(string)) { call.mode = PersistentListenerMode.String; call.stringArgument = (string)arg; }
                else if (p == typeof(bool)) { call.mode = PersistentListenerMode.Bool; call.boolArgument = (bool)arg; }
                else { call.mode = PersistentListenerMode.Object; call.objectArgument = (Object)arg; }
            }
            m_calls.Add(call);
        }

        protected void InvokeAll(object[] args)
        {
            foreach (var call in m_calls.ToArray())
            {
                if (call.target == null || string.IsNullOrEmpty(call.methodName)) continue;
                Type[] types;
                object[] values;
                switch (call.mode)
                {
                    case PersistentListenerMode.EventDefined: types = ArgumentTypes; values = args; break;
                    case PersistentListenerMode.Void: types = Type.EmptyTypes; values = new object[0]; break;
                    case PersistentListenerMode.Int: types = new[] { typeof(int) }; values = new object[] { call.intArgument }; break;
                    case PersistentListenerMode.Float: types = new[] { typeof(float) }; values = new object[] { call.floatArgument }; break;
                    case PersistentListenerMode.String: types = new[] { typeof(string) }; values = new object[] { call.stringArgument }; break;
                    case PersistentListenerMode.Bool: types = new[] { typeof(bool) }; values = new object[] { call.boolArgument }; break;
                    default: types = new[] { call.objectArgument?.GetType() }; values = new object[] { call.objectArgument }; break;
                }
                var m = Find(call.target.GetType(), call.methodName, types);
                if (m == null) { Debug.LogError("Invalid method " + call.methodName + " on " + call.target); continue; }
                var p = m.GetParameters();
                if (call.mode == PersistentListenerMode.Int && p[0].ParameterType.IsEnum) values[0] = Enum.ToObject(p[0].ParameterType, call.intArgument);
                try { m.Invoke(m.IsStatic ? null : call.target, values); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
            }
            // Unlike Unity, which calls a runtime listener directly, DynamicInvoke here wraps an
            // exception the listener throws in a TargetInvocationException. Persistent listeners
            // above have theirs rethrown unwrapped.
            foreach (var d in runtime.ToArray()) d.DynamicInvoke(args);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        protected override Type[] ArgumentTypes => Type.EmptyTypes;
        public void AddListener(UnityAction call) => runtime.Add(call);
        public void RemoveListener(UnityAction call) => runtime.Remove(call);
        public void Invoke() => InvokeAll(new object[0]);
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        protected override Type[] ArgumentTypes => new[] { typeof(T0) };
        public void AddListener(UnityAction<T0> call) => runtime.Add(call);
        public void RemoveListener(UnityAction<T0> call) => runtime.Remove(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }
}
