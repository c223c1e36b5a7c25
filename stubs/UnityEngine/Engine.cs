// Stands in for Unity's player loop: the world of live objects, MonoBehaviour messages (Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy), coroutine scheduling, end-of-frame Destroy, Instantiate and scene loading.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, float>> destroyQueue = new List<KeyValuePair<Object, float>>();
        internal static readonly List<Action> pendingLoads = new List<Action>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        internal static void Clear()
        {
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); destroyQueue.Clear(); pendingLoads.Clear();
        }

        /// <summary>
        /// Unlike Unity's player loop, this frame sends no FixedUpdate, OnGUI or physics messages.
        /// Only Start, Update, coroutines and LateUpdate run, then the due destroys.
        /// </summary>
        internal static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            var loads = pendingLoads.ToArray();
            pendingLoads.Clear();
            foreach (var load in loads) load();

            var list = behaviours.ToArray();
            foreach (var mb in list)
                if (mb.onEnabled && !mb.started && !mb.destroyed) { mb.started = true; Call(mb, "Start"); }
            foreach (var mb in list)
                if (mb.onEnabled && mb.started && !mb.destroyed) Call(mb, "Update");
            foreach (var co in coroutines.ToArray())
                if (!co.done && Ready(co)) Advance(co);
            coroutines.RemoveAll(c => c.done);
            foreach (var mb in list)
                if (mb.onEnabled && mb.started && !mb.destroyed) Call(mb, "LateUpdate");

            var due = destroyQueue.FindAll(p => p.Value <= Time.time);
            destroyQueue.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) if (p.Key) DestroyNow(p.Key);
            objects.RemoveAll(o => o.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            Input.EndFrame();
        }

        // --- messages ---
        static void Call(MonoBehaviour mb, string message)
        {
            var key = new KeyValuePair<Type, string>(mb.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try
            {
                // Any message returning an IEnumerator is started as a coroutine here. Unity
                // allows this for Start and some event messages, but not for Awake, Update or
                // LateUpdate.
                if (m.Invoke(mb, null) is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static List<GameObject> Subtree(GameObject go, List<GameObject> list = null)
        {
            list = list ?? new List<GameObject>();
            list.Add(go);
            foreach (var c in go.transform.m_children.ToArray()) Subtree(c.m_go, list);
            return list;
        }

        /// <summary>Brings the behaviours of a hierarchy in line with their active/enabled state (Awake, OnEnable, OnDisable).</summary>
        internal static void Refresh(GameObject go)
        {
            var all = new List<Component>();
            foreach (var g in Subtree(go)) all.AddRange(g.components);
            foreach (var c in all) Refresh(c);
        }
        internal static void Refresh(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.destroyed || mb.m_go.asset) return;
            if (mb.m_go.activeInHierarchy && !mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
            bool active = !mb.destroyed && mb.m_go.activeInHierarchy;
            if (active && mb.m_enabled && !mb.onEnabled) { mb.onEnabled = true; Call(mb, "OnEnable"); }
            else if (!(active && mb.m_enabled) && mb.onEnabled) { mb.onEnabled = false; Call(mb, "OnDisable"); }
            if (!active) mb.StopAllCoroutines();
        }

        // --- destroy ---
        internal static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                if (go.asset) { Debug.LogError("Destroying assets is not permitted to avoid data loss."); return; }
                var list = Subtree(go);
                foreach (var g in list)
                    foreach (var c in g.components)
                        if (c is MonoBehaviour mb && mb.onEnabled) { mb.onEnabled = false; Call(mb, "OnDisable"); }
                foreach (var g in list)
                    foreach (var c in g.components.ToArray())
                        if (c is MonoBehaviour mb && mb.awoken && !mb.destroyed) Call(mb, "OnDestroy");
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.transform.m_parent = null;
                foreach (var g in list)
                {
                    g.destroyed = true;
                    foreach (var c in g.components) { c.destroyed = true; if (c is MonoBehaviour mb) mb.StopAllCoroutines(); }
                }
            }
            else if (obj is Component comp)
            {
                if (comp is Transform) { Debug.LogError("Can't destroy Transform component of '" + comp.name + "'."); return; }
                if (comp is MonoBehaviour mb)
                {
                    if (mb.onEnabled) { mb.onEnabled = false; Call(mb, "OnDisable"); }
                    if (mb.awoken) Call(mb, "OnDestroy");
                    mb.StopAllCoroutines();
                }
                comp.m_go.components.Remove(comp);
                comp.destroyed = true;
            }
            else obj.destroyed = true;
        }

        // --- coroutines ---
        static bool Ready(Coroutine co)
        {
            if (co.owner.destroyed) { co.done = true; return false; }
            switch (co.wait)
            {
                case WaitForSeconds _: return Time.time >= co.waitUntil - 1e-5f;
                case Coroutine other: return other.done;
                case AsyncOperation op: return op.isDone && Time.frameCount > co.waitFrame;
                default: return Time.frameCount > co.waitFrame;
            }
        }

        /// <summary>Runs a coroutine until it waits or ends; a yielded IEnumerator is run nested at once.</summary>
        internal static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack[co.stack.Count - 1];
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; break; }
                if (co.done) break;
                if (!more)
                {
                    co.stack.RemoveAt(co.stack.Count - 1);
                    if (co.stack.Count > 0) continue;
                    co.done = true;
                    // who waits on this coroutine goes on in the same frame
                    foreach (var other in coroutines.ToArray())
                        if (!other.done && other.wait == co && Ready(other)) Advance(other);
                    break;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Add(nested); continue; }
                co.wait = y;
                co.waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                break;
            }
        }

        // --- instantiate ---
        internal static Object Instantiate(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject src = original as GameObject ?? (original as Component)?.m_go;
            if (src == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Ser.CopyInto(original, copy, o => o, 0);
                copy.m_name = original.m_name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject root = CloneTree(src, map);
            Func<Object, Object> remap = o => o != null && map.TryGetValue(o, out var n) ? n : o;
            foreach (var pair in map)
                if (pair.Key is Component c)
                {
                    Ser.CopyInto(c, pair.Value, remap, 0);
                    if (c is Behaviour b) ((Behaviour)pair.Value).m_enabled = b.m_enabled;
                }
            root.m_name = src.m_name + "(Clone)";
            Transform t = root.transform;
            if (pos.HasValue) { t.m_pos = pos.Value; t.m_rot = rot.Value; worldStays = true; }
            else if (parent == null || worldStays) { t.m_pos = src.transform.position; t.m_rot = src.transform.rotation; }
            if (parent != null) t.SetParent(parent, worldStays);
            EnterWorld(root);
            Refresh(root);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.m_name, true) { tag = src.tag, layer = src.layer, m_active = src.m_active };
            if (src.transform is RectTransform) go.transform.ToRect();
            map[src] = go;
            map[src.transform] = go.transform;
            for (int i = 1; i < src.components.Count; i++)
                map[src.components[i]] = go.Attach((Component)Activator.CreateInstance(src.components[i].GetType(), true));
            foreach (var child in src.transform.m_children)
            {
                var c = CloneTree(child.m_go, map).transform;
                c.m_parent = go.transform;
                go.transform.m_children.Add(c);
            }
            return go;
        }

        /// <summary>Puts a hierarchy built outside the world (asset flag) into it, without calling anything.</summary>
        internal static void EnterWorld(GameObject root)
        {
            foreach (var g in Subtree(root))
            {
                g.asset = false;
                objects.Add(g);
                foreach (var c in g.components) if (c is MonoBehaviour mb) behaviours.Add(mb);
            }
        }

        /// <summary>Non-additive: destroys every root that is not DontDestroyOnLoad; then the scene's roots enter the world.</summary>
        internal static void OpenScene(List<GameObject> roots, bool additive)
        {
            if (!additive)
                foreach (var go in objects.ToArray())
                    if (!go.destroyed && go.transform.m_parent == null && !go.keep) DestroyNow(go);
            foreach (var r in roots) EnterWorld(r);
            foreach (var r in roots) Refresh(r);
        }
    }
}
