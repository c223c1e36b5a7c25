// Stands in for UnityEngine.GameObject: name, tag, layer, active state, components, Find, FindGameObjectsWithTag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each object not built as an asset adds itself to Engine.objects and starts with a Transform
    /// as components[0], which transform depends on. Attach appends later components and registers
    /// behaviours with Engine. SetActive and AddComponent pass their changes to Engine.Refresh, and
    /// lookups skip anything whose destroyed flag is set.
    /// </summary>
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool m_active = true;
        [NonSerialized] internal bool asset;   // a prefab asset or an object being built: outside the world, no life cycle
        [NonSerialized] internal bool keep;    // DontDestroyOnLoad (set on a root)

        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws when the tag is not defined in
        /// its tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool asset)
        {
            m_name = name;
            this.asset = asset;
            Attach(new Transform());
            if (!asset) Engine.objects.Add(this);
        }

        internal Component Attach(Component c)
        {
            c.m_go = this;
            components.Add(c);
            if (!asset && c is MonoBehaviour mb) Engine.behaviours.Add(mb);
            return c;
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy
        {
            get { var p = transform.m_parent; return m_active && (p == null || p.m_go.activeInHierarchy); }
        }
        public void SetActive(bool value)
        {
            if (m_active == value) return;
            m_active = value;
            Engine.Refresh(this);
        }

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { r.m_Type0, r.m_Type1 })
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            Component c;
            if (componentType == typeof(RectTransform))
            {
                if (transform is RectTransform rt) return rt;
                c = transform.ToRect();
            }
            else
            {
                c = Attach((Component)Activator.CreateInstance(componentType, true));
                Ser.FillNulls(c, 0);
            }
            if (!asset) Engine.Refresh(c);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c;
            return null;
        }
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default;
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        /// <summary>This object is always searched; below it, inactive objects (and what they hold) only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, List<T> list, bool includeInactive)
        {
            foreach (var c in t.m_go.components) if (c is T x && !c.destroyed) list.Add(x);
            foreach (var child in t.m_children)
                if (includeInactive || child.m_go.m_active) Collect(child, list, includeInactive);
        }
        /// <summary>An active object by name, or by path "a/b" from a root.</summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Engine.objects)
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                if (name.Contains("/"))
                {
                    string n = name.TrimStart('/');
                    int i = n.IndexOf('/');
                    if (go.transform.m_parent == null && go.m_name == n.Substring(0, i))
                    {
                        var t = go.transform.Find(n.Substring(i + 1));
                        if (t != null && t.m_go.activeInHierarchy) return t.m_go;
                    }
                }
                else if (go.m_name == name) return go;
            }
            return null;
        }
        /// <summary>
        /// A tag that is not defined gives an empty array in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag)
        {
            var list = new List<GameObject>();
            foreach (var go in Engine.objects)
                if (!go.destroyed && go.activeInHierarchy && go.tag == tag) list.Add(go);
            return list.ToArray();
        }
    }
}
